/*
 * Extends System.Timers.Timer to report how long remains until the next Elapsed event. Start
 * records the due time, and an Elapsed handler moves it forward by Interval when AutoReset is on.
 */
using System;
using System.Timers;

namespace WelsaLor
{
    public class TimerPlus:Timer
    {
        private DateTime m_dueTime;

        public TimerPlus()
        {
            Elapsed += new ElapsedEventHandler(ElapsedAction);
        }

        protected new void Dispose()
        {
            Elapsed -= new ElapsedEventHandler(ElapsedAction);
            base.Dispose();

        }

        public double TimeLeft
        {
            get
            {
                // For example, with an Interval of 5000, reading this 2000 ms after Start gives
                // about 3000. After a one-shot timer fires, the value goes negative.
                return (m_dueTime - DateTime.Now).TotalMilliseconds;
            }
        }


        public new void Start()
        {
            m_dueTime = DateTime.Now.AddMilliseconds(base.Interval);
            base.Start();
        }


        void ElapsedAction(Object sender, ElapsedEventArgs e)
        {
            if (AutoReset)
                m_dueTime = DateTime.Now.AddMilliseconds(base.Interval);
        }
    }

}
