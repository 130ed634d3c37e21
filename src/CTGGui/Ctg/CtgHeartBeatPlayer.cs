/*
 * Plays fetal heart sounds on a background thread at the interval implied by HeartRate. Nine
 * preloaded SoundPlayer instances act as volume steps, and Volume selects one by index volume − 1,
 * with 0 meaning silent. A beat plays only when Play is set and Tick has delivered a new timestamp
 * since the previous beat. A TargetHeartRate of 0 pauses the loop. Setters only write fields that
 * the thread reads on its next pass, and StopPlayer or Dispose clear the run flag so the loop ends
 * after its current sleep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CtgGUI.Ctg
{
    public class CtgHeartBeatPlayer : IDisposable
    {
        /// <summary>
        /// Beat rate in beats per minute; 140 gives a 428 ms interval (60000 / 140).
        /// </summary>
        private int currentHR = 140;
        /// <summary>
        /// Only tested against zero in the loop: 0 pauses playback, and any other value lets it
        /// run.
        /// </summary>
        private int currentTargetHR = 140;

        private int volume = 5;
        /// <summary>
        /// Requested volume, applied and clamped by the playback thread on its next pass.
        /// </summary>
        private int newVolume;

        private List<SoundPlayer> players = new List<SoundPlayer>();

        /// <summary>
        /// Guards the run flag, which the thread reads and the constructor, StopPlayer and Dispose
        /// write.
        /// </summary>
        private readonly object stopLock = new object();
        private Thread play;
        private bool playThread;
        private bool disposed;

        private bool PlayThread
        {
            get
            {
                lock (stopLock)
                {
                    return playThread;
                }
            }
            set
            {
                lock (stopLock)
                {
                    playThread = value;
                }
            }
        }

        public CtgHeartBeatPlayer()
        {
            AddPlayer(Properties.Resources.CtgUltraSound1);
            AddPlayer(Properties.Resources.CtgUltraSound2);
            AddPlayer(Properties.Resources.CtgUltraSound3);
            AddPlayer(Properties.Resources.CtgUltraSound4);
            AddPlayer(Properties.Resources.CtgUltraSound5);
            AddPlayer(Properties.Resources.CtgUltraSound6);
            AddPlayer(Properties.Resources.CtgUltraSound7);
            AddPlayer(Properties.Resources.CtgUltraSound8);
            AddPlayer(Properties.Resources.CtgUltraSound9);

            // Volume is set before the thread starts, and the run flag is raised before Start so
            // the loop's first check passes. Play stays off until a caller enables it.
            Volume = 5;
            play = new Thread(PlaySounds);
            // A background thread, so it does not keep the process alive on shutdown.
            play.IsBackground = true;
            play.Name = "FetalHeartSoundThread";
            Play = false;
            PlayThread = true;
            play.Start();
        }

        /// <summary>
        /// Ends the loop by clearing the run flag; the thread finishes after its current sleep.
        /// </summary>
        public void Dispose()
        {
            PlayThread = false;
        }
        /// <summary>
        /// Aborts the thread only when called with true; the finalizer passes false.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    play.Abort();
                }
                disposed = true;
            }
        }

        ~CtgHeartBeatPlayer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Clears the run flag only while the thread is still running.
        /// </summary>
        public void StopPlayer()
        {
            if (play.IsAlive)
            {
                PlayThread = false;
            }
        }
        private void AddPlayer(System.IO.Stream sound)
        {
            var play = new SoundPlayer(sound);
            // Load reads the whole sound from the resource stream up front so that Play can start
            // immediately.
            play.Load();
            this.players.Add(play);
        }

        /// <summary>
        /// lastTimestamp is written by Tick. timestampAtHeartBeat holds the value seen at the
        /// previous beat, so a beat plays only if time has advanced.
        /// </summary>
        private int lastTimestamp;
        private int timestampAtHeartBeat;
        private void PlaySounds()
        {
            try
            {
                while (PlayThread)
                {
                    // Start of the pass in ms, used to subtract the time spent playing from the
                    // wait.
                    long started = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
                    // Applies a pending Volume change clamped to 0..players.Count; for example, 12
                    // becomes 9 and −1 becomes 0.
                    if (newVolume != volume)
                    {
                        if (newVolume < 0)
                        {
                            volume = 0;
                        }
                        else if (newVolume > players.Count)
                        {
                            volume = players.Count;
                        }
                        else
                        {
                            volume = newVolume;
                        }
                    }

                    // With a target rate of zero, the loop only polls every 100 ms and plays
                    // nothing.
                    if (currentTargetHR == 0)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    //Play sound.
                    if (volume > 0 && Play && timestampAtHeartBeat != lastTimestamp)
                    {
                        players[volume - 1].Play();
                    }
                    //Remember heartbeat for reference.
                    timestampAtHeartBeat = lastTimestamp;

                    long ended = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

                    // Wait equals the beat interval minus the elapsed time. For example, 120 bpm
                    // gives 500 ms, so 3 ms spent playing leaves 497 ms; negative results become 0
                    // and skip the sleep.
                    long mSecWait = 60000 / currentHR - (ended - started);
                    if (mSecWait < 0)
                    {
                        mSecWait = 0;
                    }

                    if (mSecWait > 0)
                    {
                        Thread.Sleep(new TimeSpan(0, 0, 0, 0, (int)mSecWait));
                    }
                }
            }
            catch (ThreadAbortException)
            {
                //Exit gracefully
            }
            catch (Exception e)
            {
                // Any other exception is shown in a message box and ends the playback thread.
                MessageBox.Show(e.ToString());
            }
        }

        /// <summary>
        /// Min = 0, Max = 9
        /// </summary>
        public int Volume
        {
            get
            {
                return volume;
            }
            // Only records the request; Volume keeps returning the old value until the thread
            // applies it.
            set
            {
                newVolume = value;
            }
        }

        public int HeartRate
        {
            set
            {
                if (currentHR != value)
                {
                    currentHR = value;
                }
            }
        }

        public int TargetHeartRate
        {
            set
            {
                if (currentTargetHR != value)
                {
                    currentTargetHR = value;
                }
            }
        }

        public bool Play { get; set; }

        /// <summary>
        /// Called with the simulation time; while no new timestamps arrive, no beats are heard.
        /// </summary>
        public void Tick(int timestamp)
        {
            lastTimestamp = timestamp;
        }
    }
}
