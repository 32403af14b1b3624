/*
 * Holds an inclusive port range that can be limited to every port, only even ports or only odd
 * ports.
 */
namespace XAPI.Services.FirewallChecker
{
    struct Range
    {
        public int from;
        public int to;

        public enum Striping { EVERY, EVEN, ODD }
        public Striping striping;

        public Range(int value)
        {
            from = to = value;
            striping = Striping.EVERY;
        }

        /// <summary>
        /// A bound that does not match the striping moves one step inward: Range(9601, 9999, EVEN)
        /// becomes 9602..9998. If from equals to and does not fit, the result is empty, with from
        /// greater than to.
        /// </summary>
        public Range(int from, int to, Striping striping = Striping.EVERY)
        {
            bool Fit(int val)
            {
                return (striping == Striping.EVERY) ||
                        ((striping == Striping.EVEN) == (val % 2 == 0));
            }

            this.from = Fit(from) ? from : from + 1;
            this.to = Fit(to) ? to : to - 1;
            this.striping = striping;
        }

        public override string ToString()
        {
            return (from != to) ? "[" + from + ".." + to + "]" : from.ToString();
        }

        public bool single => from == to;
        public bool striped => striping != Striping.EVERY;

        /// <summary>
        /// Counts the ports covered: for 9600..9998 EVEN, (399 + 1) / 2 = 200.
        /// </summary>
        public int number
        {
            get
            {
                int count = to - from + 1;
                return striping != Striping.EVERY ? (count + 1) / 2 : count;
            }
        }
    }
}
