// Stand-in for the host program's sender object (the host itself is not rebuilt): it holds the
// properties that a plug-in reads and changes, and prints one line for each call, so a run shows
// what the host was told. A caller can wait for the next call of a kind, such as StopProgress.
using System;
using System.Collections.Generic;
using System.Threading;

namespace EDCSender
{
    public class CEDCSender
    {
        public static readonly Guid GUID_EDCPBase = new Guid("7b1f2a52-0d5e-4c36-9a41-5e3c0f6d8b10");

        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();
        private readonly List<string> m_calls = new List<string>();
        private int m_waited;

        public uint Read(string name, ref object value, IntPtr context)
        {
            lock (m_calls)
            {
                if (!m_properties.TryGetValue(name, out object held))
                    return 1;
                value = held;
                return 0;
            }
        }

        public void OnChange(Guid guid, string name, ref object value)
        {
            lock (m_calls)
                m_properties[name] = value;
            Call("OnChange " + name + " " + value);
        }

        public void Refresh()
        {
            Call("Refresh");
        }

        public void StopProgress()
        {
            Call("StopProgress");
        }

        /// <summary>How many calls so far begin with the given text.</summary>
        public int Count(string call)
        {
            lock (m_calls)
                return m_calls.FindAll(c => c.StartsWith(call)).Count;
        }

        /// <summary>
        /// Waits for the next call that begins with the given text, after the one that the last wait found.
        /// </summary>
        public bool WaitFor(string call, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            lock (m_calls)
            {
                while (true)
                {
                    int index = m_calls.FindIndex(m_waited, c => c.StartsWith(call));
                    if (index >= 0)
                    {
                        m_waited = index + 1;
                        return true;
                    }
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(m_calls, left))
                        return false;
                }
            }
        }

        private void Call(string line)
        {
            Console.WriteLine(line);
            lock (m_calls)
            {
                m_calls.Add(line);
                Monitor.PulseAll(m_calls);
            }
        }
    }
}
