// Stand-in for the MonoBrick library and the LEGO EV3 brick it drives, neither of which is here.
// It holds only what car_interface calls. Each motor prints "Motor X: <speed>" when its speed changes,
// and its tacho count turns about 10 degrees a second for each unit of speed.
using System;
using System.Diagnostics;

namespace MonoBrick.EV3
{
    public class Sensor
    {
    }

    public class Connection
    {
        /// <summary>
        /// Does nothing and never fails here, unlike MonoBrick, which connects to the brick.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }
    }

    public class Brick<TSensor1, TSensor2, TSensor3, TSensor4>
    {
        public Connection Connection { get; } = new Connection();
        public Motor MotorA { get; } = new Motor("A");
        public Motor MotorB { get; } = new Motor("B");
        public Motor MotorC { get; } = new Motor("C");
        public Motor MotorD { get; } = new Motor("D");

        public Brick(string connection)
        {
        }
    }

    public class Motor
    {
        string _name;
        sbyte _speed;
        double _tacho;
        Stopwatch _clock = Stopwatch.StartNew();

        internal Motor(string name)
        {
            _name = name;
        }

        public void On(sbyte speed)
        {
            Turn();
            if (speed != _speed) Console.WriteLine("Motor " + _name + ": " + speed);
            _speed = speed;
        }

        public void Off()
        {
            On(0);
        }

        public void ResetTacho()
        {
            Turn();
            _tacho = 0;
        }

        public int GetTachoCount()
        {
            Turn();
            return (int)Math.Round(_tacho);
        }

        // Adds the degrees turned at the current speed since the last call.
        void Turn()
        {
            _tacho += _speed * 10 * _clock.Elapsed.TotalSeconds;
            _clock.Restart();
        }
    }
}
