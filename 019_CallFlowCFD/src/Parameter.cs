/*
 * A named query parameter whose value is produced by calling its handler each time Value is read;
 * the value is never stored.
 */
namespace CallFlow.CFD
{
    public class Parameter
    {
        private readonly ObjectExpressionHandler valueHandler;

        public Parameter(string name, ObjectExpressionHandler valueHandler)
        {
            Name = name;
            this.valueHandler = valueHandler;
        }

        public string Name { get; }

        public object Value
        {
            get { return valueHandler.Invoke(); }
        }
    }
}
