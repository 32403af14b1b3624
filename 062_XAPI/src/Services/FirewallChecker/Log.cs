/*
 * Records test progress as a tree of steps, each with a description, an open or closed status and
 * a resolution. Tests add child steps as they start and close them with a TestResolution, and the
 * description records format themselves for display. Readers copy the tree through the copy
 * constructor instead of reading live nodes.
 */
using System.Collections.Generic;

namespace XAPI.Services.FirewallChecker
{
    public class Log
    {
        public enum Status { OPEN, CLOSED }
        public object description { get; }
        public Status status { get; private set; }
        public object resolution { get; private set; }
        public List<Log> nested { get; } = new List<Log>();

        readonly object _sync = new object();

        public Log(object description = null, Status status = Status.OPEN)
        {
            this.description = description;
            this.status = status;
        }

        /// <summary>
        /// Appending locks _sync so parallel tests can add children to one parent; Close takes the
        /// same lock, so a copy sees status and resolution together.
        /// </summary>
        public Log Add(object description, Status status = Status.OPEN)
        {
            var step = new Log(description, status);

            lock (_sync) { nested.Add(step); }
            return step;
        }

        public void Add(Log step)
        {
            lock (_sync) { nested.Add(step); }
        }

        public void Close(TestResolution resolution) => Close((object)resolution);

        public void Close(object resolution = null)
        {
            lock (_sync)
            {
                this.status = Status.CLOSED;
                this.resolution = resolution;
            }
        }

        /// <summary>
        /// Copies this node's fields and child list under the source's lock, then copies each child
        /// recursively outside it, so no two locks are held at once.
        /// </summary>
        public Log(Log log)
        {
            Log[] steps;
            lock (log._sync)
            {
                description = log.description;
                status = log.status;
                resolution = log.resolution;
                steps = log.nested.ToArray();
            }

            nested = new List<Log>();

            foreach (Log step in steps)
                nested.Add(new Log(step));
        }
    }

    public record TestServiceDescr(string name="")
    {
        public override string ToString()
        {
            return "testing <b>" + name + "</b>";
        }
    }

    public record ResolveDnsDescr(string dns)
    {
        public override string ToString()
        {
            return "resolving '" + dns + "'";
        }
    }

    public record TestPortDescr(int port)
    {
        public override string ToString()
        {
            return $"testing port {port}";
        }
    }

    public class TestResolution
    {
        public bool completed { get; set; }
        public bool successful { get; set; }
        public string reason { get; set; }

        /// <summary>
        /// completed false marks an end with no verdict, such as a cancellation or nothing to test.
        /// </summary>
        public TestResolution(string reason=null)
        {
            this.completed = false;
            this.reason = reason;
        }

        public TestResolution(bool successful, string reason=null)
        {
            this.completed = true;
            this.successful = successful;
            this.reason = reason;
        }
    }
}
