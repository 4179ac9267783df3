/*
 * Runs the built car_interface program as a child process in a temporary folder with its own
 * config and input file, then checks what it prints. Start launches it, and the output event
 * thread adds every stdout line, including the motors' "Motor X: speed" lines, to the shared
 * _lines list, so both threads lock it. WaitFor reads that list forward from _seen, so a test must
 * wait for lines in the order they appear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Car_Interface.Tests
{
    // Starts the built program in a fresh folder, as a user would, and reads what it and the brick print.
    public class ProgramTests
    {
        /// <summary>
        /// Each line pairs a key and value with '&gt;'; {0} takes the comma-separated motor port
        /// letters each test passes.
        /// </summary>
        const string Config = "port>usb\ninput>input.txt\nmutex_name>car_interface_tests\noutput>output.txt\n"
            + "steer_port>A\nmotor_ports>{0}\nUS_ports>1\nsteer_max_angle>90\n";

        readonly List<string> _lines = new List<string>();
        int _seen;

        Process Start(string motorPorts, string input)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // A null motorPorts writes no config file at all, which the missing-config test relies
            // on.
            if (motorPorts != null) File.WriteAllText(Path.Combine(dir, "car_interface.config"), string.Format(Config, motorPorts));
            File.WriteAllText(Path.Combine(dir, "input.txt"), input);
            var info = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "car_interface.dll") })
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        // Waits up to 20 s for a line that ends in text, after the last line found.
        void WaitFor(string text)
        {
            // Polls every 50 ms, taking the lock each round so new lines can arrive between polls.
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 20; Thread.Sleep(50))
            {
                lock (_lines)
                {
                    for (; _seen < _lines.Count; _seen++)
                    {
                        // Steps _seen past the match so the next WaitFor cannot match the same
                        // line again.
                        if (_lines[_seen].EndsWith(text)) { _seen++; return; }
                    }
                }
            }
            Assert.Fail("No line '" + text + "' in:\n" + string.Join("\n", _lines));
        }

        string Finish(Process process)
        {
            Assert.True(process.WaitForExit(20000));
            // The wait without a timeout also lets the asynchronous output handler finish, so the
            // joined output is complete.
            process.WaitForExit();
            return string.Join("\n", _lines);
        }

        [Fact]
        public void WithoutConfigItFailsToLoad()
        {
            Assert.Contains("Failed to load config", Finish(Start(null, "0\n0\n")));
        }

        [Fact]
        public void UnknownMotorLetterIsAnError()
        {
            // E names no motor on the brick, which has only A to D.
            string output = Finish(Start("B,E", "0\n0\n"));
            Assert.Contains("ERROR!", output);
            Assert.DoesNotContain("Connected to robot", output);
        }

        [Fact]
        public void DrivesFromInputFileAndQuits()
        {
            var process = Start("B,C", "0.5\n2\n");
            WaitFor("Connected to robot");
            WaitFor("Motor B: 100");
            WaitFor("Motor C: 100");
            WaitFor("Motor A: 14");
            WaitFor("Motor A: 0");

            string input = Path.Combine(process.StartInfo.WorkingDirectory, "input.txt");
            // The new text is written beside input.txt and moved over it, so the program reads
            // either the old file or the new one whole.
            File.WriteAllText(input + ".new", "-1\n-3\n");
            File.Move(input + ".new", input, true);
            WaitFor("Motor B: -100");

            process.StandardInput.WriteLine("Quit");
            WaitFor("Motor B: 0");
            WaitFor("Motor C: 0");
            Finish(process);
            Assert.Equal(0, process.ExitCode);
        }
    }
}
