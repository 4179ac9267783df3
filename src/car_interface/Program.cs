/*
 * Drives an EV3 robot car over a MonoBrick connection, using settings read from a "key>value"
 * config file. Main loads the config, opens the brick, maps port letters to motors and zeroes the
 * steering tachometer. It then starts a control thread and a console thread. The control thread
 * reads a steer value and an acceleration value from an input file under a named mutex, so another
 * process can write that file between reads. Typing "quit" ends both loops, after which Main stops
 * every motor and closes the connection.
 */
using System;
using System.IO;
using MonoBrick.EV3;
using System.Threading;
using System.Collections.Generic;

namespace Car_Interface
{
    class Program
    {
        #region Config Variables
        static string _input, _mutex_name, _output, _port, _steer_port;
        static string[] _motor_ports, _US_ports;
        static int _max_steer_angle;
        static private string _configFile = "car_interface.config";

        #endregion

        static Mutex _mutex;

        static bool _quit;
        static Brick<Sensor, Sensor, Sensor, Sensor> _brick;

        static Sensor[] _US_sensors;
        static Motor[] _move_motors;
        static Motor _steer_motor;

        static void Main(string[] args)
        {
            try
            {
                // A key missing from the config makes the lookup return ":", and indexing [1]
                // after splitting on '>' then throws, which lands in the handler below.
                LoadConfig();
            }
            catch
            {
                Console.WriteLine("Failed to load config");
                Console.ReadKey();
                return;
            }
            Console.WriteLine("Config loaded");

            try
            {
                // The mutex is named so that another process opening the same name coordinates
                // access to the input file with this one.
                _mutex = new Mutex(false, _mutex_name);
                Console.WriteLine("Mutex Created");
                _brick = new Brick<Sensor, Sensor, Sensor, Sensor>(_port);
                _brick.Connection.Open();

                Dictionary<string, Motor> portNameDic = new Dictionary<string, Motor>();
                portNameDic.Add("A", _brick.MotorA);
                portNameDic.Add("B", _brick.MotorB);
                portNameDic.Add("C", _brick.MotorC);
                portNameDic.Add("D", _brick.MotorD);

                List<Motor> MoveMotorsList = new List<Motor>();
                // Only the letters A to D are mapped; any other letter throws KeyNotFoundException
                // and is reported as an error below.
                foreach (var i in _motor_ports)
                {
                    MoveMotorsList.Add(portNameDic[i]);
                }
                _move_motors = MoveMotorsList.ToArray();
                _steer_motor = portNameDic[_steer_port];

                // Resetting here makes the wheel position at startup the zero that steering
                // targets are measured from.
                _steer_motor.ResetTacho();
                Console.WriteLine("Connected to robot");
            }
            catch (Exception E)
            {
                Console.WriteLine("ERROR!");
                Console.WriteLine(E);
                Console.ReadKey();
                return;
            }

            Thread mainThread = new Thread(MainThread);
            Thread consoleThread = new Thread(ConsoleThread);

            mainThread.Start();
            consoleThread.Start();

            // Polling keeps Main alive until both loops have seen _quit, so motors are shut down
            // only after the last command.
            while (consoleThread.IsAlive || mainThread.IsAlive)
            {
                Thread.Sleep(1);
            }

            foreach (Motor i in _move_motors)
            {
                i.Off();
            }
            _steer_motor.Off();

            _brick.Connection.Close();
        }
        

        static void MainThread()
        {
            while (_quit == false)
            {
                _mutex.WaitOne();
                var inputs = File.ReadAllLines(_input);
                _mutex.ReleaseMutex();

                // The input file's first line is steering and its second is acceleration; a
                // missing or non-numeric line throws.
                float steer = float.Parse(inputs[0]);
                float accel = float.Parse(inputs[1]);


                float pos = _steer_motor.GetTachoCount();

                foreach (Motor i in _move_motors)
                {
                    // Acceleration is scaled to motor power and clamped, e.g. 0.5 gives 50 and 1.7
                    // gives 170, which becomes 100.
                    i.On((sbyte)Clamp((int)Math.Round(accel * 100f),-100,100));
                }


                // Proportional steering: with max angle 40, steer 0.5 and tacho 10, the target is
                // 20, the error is 10, and the power is 3.
                _steer_motor.On((sbyte)(Math.Round((steer * _max_steer_angle - pos) * 0.3f)));

                // The 200 ms pause sets the control rate to roughly five updates a second.
                Thread.Sleep(200);
            }
        }

        static void ConsoleThread()
        {
            while (_quit == false)
            {
                Console.Write("Input:");
                string input = Console.ReadLine();
                // This only sets the flag; each loop exits on its next check.
                if (input.ToLower() == "quit") _quit = true;
            }
        }

        #region Helpers

        static void LoadConfig()
        {
            var temp = File.ReadAllLines(_configFile);

            _input = FindLineWithStringInFile("input", temp).Split('>')[1];
            _mutex_name = FindLineWithStringInFile("mutex_name", temp).Split('>')[1];
            _output = FindLineWithStringInFile("output", temp).Split('>')[1];
            _port = FindLineWithStringInFile("port", temp).Split('>')[1];
            _steer_port = FindLineWithStringInFile("steer_port", temp).Split('>')[1];


            _motor_ports = FindLineWithStringInFile("motor_ports", temp).Split('>')[1].Split(',');

            _US_ports = FindLineWithStringInFile("US_ports", temp).Split('>')[1].Split(',');

            _max_steer_angle = int.Parse(FindLineWithStringInFile("steer_max_angle", temp).Split('>')[1]);
        }

        /// <summary>
        /// Matches by substring, so the first line containing the key anywhere is returned, and the
        /// order of lines in the file matters.
        /// </summary>
        static string FindLineWithStringInFile(string s, string[] file)
        {
            for (int i = 0; i < file.Length; i++)
            {
                if (file[i].Contains(s)) return file[i];
            }
            return ":";
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value > max)
            {
                return max;
            }
            else if (value < min)
            {
                return min;
            }
            else
            {
                return value;
            }
        }
        #endregion
    }
}
