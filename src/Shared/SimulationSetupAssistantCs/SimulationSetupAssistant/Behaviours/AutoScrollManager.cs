/*
 * Gives ScrollViewers inertial scrolling. Each registered viewer keeps a speed in pixels per
 * second and a friction fraction. One shared DispatcherTimer, started on the first registration,
 * ticks every 20 ms; on each tick it slows every speed and scrolls by the distance covered.
 * Entries drop out once both axes fall below 1 pixel per second. When none remain, the timer is
 * stopped and discarded, so the next AddAutoScroll creates a new one.
 */
namespace SimulationSetupAssistant.Behaviours
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Controls;
    using System.Windows.Threading;

    public static class AutoScrollManager
    {

        public class AutoScrollItem
        {
            public System.Windows.Point DragSpeed;

            public double DragFriction;

            public ScrollViewer Element;
        }

        static TimeSpan interval = new TimeSpan(0, 0, 0, 0, 20);

        private static DispatcherTimer Timer = null;

        private static List<AutoScrollItem> items = new List<AutoScrollItem>();

        /// <summary>
        /// Turns off CanContentScroll so the viewer scrolls by pixels rather than by items. A NaN
        /// speed returns before any existing entry is touched. Otherwise any earlier entry for this
        /// viewer is replaced, so a viewer never has two entries.
        /// </summary>
        public static void AddAutoScroll(ScrollViewer sender, System.Windows.Point dragSpeed, double dragFriction)
        {
            if (sender.CanContentScroll)
            {
                sender.CanContentScroll = false;
            }

            if (double.IsNaN(dragSpeed.X) || double.IsNaN(dragSpeed.Y))
            {
                return;
            }

            if (Timer == null) 
            {
                Timer = new DispatcherTimer();
                Timer.Interval = interval;
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }

            RemoveAutoScroll(sender);

            lock (items)
            {
                Timer.Interval = interval;

                AutoScrollItem item = new AutoScrollItem();
                item.DragFriction = dragFriction;
                item.DragSpeed = dragSpeed;
                item.Element = sender;
                items.Add(item);
            }
        }

        /// <summary>
        /// Stops all viewers at once and does not use sender. The timer stops on its next tick,
        /// when it finds the list empty.
        /// </summary>
        public static void ClearScrolling(ScrollViewer sender)
        {
            lock (items)
            {
                items.Clear();
            }
        }

        public static void RemoveAutoScroll(ScrollViewer sender)
        {
            lock (items)
            {
                foreach (AutoScrollItem item in items)
                {
                    if (item.Element.Equals(sender))
                    {
                        items.Remove(item);
                        // Removing inside the foreach works only because the loop exits at once;
                        // continuing would make the enumerator throw.
                        break; // since the sender can only exist once.
                    }
                }
            }
        }
        
        private static void Timer_Tick(object sender, EventArgs e)
        {
            lock (items)
            {
                // Finished entries are collected and removed after the loop, since removing from a
                // list while enumerating it throws.
                List<AutoScrollItem> removeList = new List<AutoScrollItem>();
                foreach (AutoScrollItem item in items)
                {
                    if (!Scroll(item))
                    {
                        removeList.Add(item);
                    }
                }

                // clean up.
                foreach (AutoScrollItem item in removeList)
                {
                    items.Remove(item);
                }

                if (items.Count == 0)
                {
                    Timer.Tick -= new EventHandler(Timer_Tick);
                    Timer.Stop();
                    Timer = null;
                }
            }
        }

        private static bool Scroll(AutoScrollItem item)
        {
            if (double.IsNaN(item.DragSpeed.X) || double.IsNaN(item.DragSpeed.Y))
            {
                return false;
            }

            // Each tick shrinks the magnitude by the friction fraction and keeps the sign: a speed
            // of 500 with friction 0.1 becomes 450, then 405.
            item.DragSpeed.X = Math.Sign(item.DragSpeed.X) * (Math.Abs(item.DragSpeed.X) - (Math.Abs(item.DragSpeed.X) * item.DragFriction));
            item.DragSpeed.Y = Math.Sign(item.DragSpeed.Y) * (Math.Abs(item.DragSpeed.Y) - (Math.Abs(item.DragSpeed.Y) * item.DragFriction));

            if (double.IsNaN(item.DragSpeed.X) || double.IsNaN(item.DragSpeed.Y))
            {
                return false;
            }

            // Distance is speed times the tick length in seconds: 450 px/s over 20 ms scrolls 9
            // pixels.
            double top = (item.DragSpeed.Y * interval.Milliseconds) / 1000;
            item.Element.ScrollToVerticalOffset(item.Element.VerticalOffset + top);

            double left = (item.DragSpeed.X * interval.Milliseconds) / 1000;
            item.Element.ScrollToHorizontalOffset(item.Element.HorizontalOffset + left);

            // The entry stays while either axis still moves at least 1 pixel per second. With
            // friction 0.1, a start of 500 drops below 1 after 59 ticks.
            return Math.Abs(item.DragSpeed.X) >= 1 || Math.Abs(item.DragSpeed.Y) >= 1;
        }
    }
}
