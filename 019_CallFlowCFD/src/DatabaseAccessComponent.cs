/*
 * Runs one SQL statement against a user database as a call-flow step; the MySQL, PostgreSQL and SQL
 * Server steps supply the connection and parameter objects. The connection is either the given
 * connection string or one built from server, port (-1: the engine's default), database and
 * credentials. The statement is a query (rows into QueryResult), a non-query (affected rows into
 * NonQueryResult) or a scalar (first column of the first row into ScalarResult); each parameter's
 * value is evaluated when the statement runs. The step then moves on; a failure is thrown to the flow.
 */
using System.Data.Common;

namespace CallFlow.CFD
{
    /// <summary>
    /// Selects which execute call ExecuteStart makes and which result property it fills; any value
    /// other than NonQuery or Scalar falls to the default branch and runs as a query.
    /// </summary>
    public enum SqlStatementTypes
    {
        Query,
        NonQuery,
        Scalar
    }

    public abstract class DatabaseAccessComponent : AbsComponent
    {
        /// <summary>
        /// These protected fields are what the subclasses' CreateConnection reads; ExecuteStart
        /// overwrites them from their handlers right before calling it, so a value set through a
        /// property lasts only while no handler is set.
        /// </summary>
        protected string connectionString = string.Empty;
        protected string server = string.Empty;
        protected int port = -1;
        protected string database = string.Empty;
        protected string userName = string.Empty;
        protected string password = string.Empty;
        /// <summary>
        /// Not read in this class; it is left to CreateConnection to decide between
        /// connectionString and the separate server fields.
        /// </summary>
        protected bool useConnectionString;

        /// <summary>
        /// Each handler that is set is evaluated on every run and replaces its field. The
        /// connection-string handler is evaluated even when the separate fields are used, and the
        /// server handlers even when the connection string is used.
        /// </summary>
        private StringExpressionHandler connectionStringHandler;
        private StringExpressionHandler serverHandler;
        private IntegerExpressionHandler portHandler;
        private StringExpressionHandler databaseHandler;
        private StringExpressionHandler userNameHandler;
        private StringExpressionHandler passwordHandler;
        private StringExpressionHandler sqlStatementHandler;

        protected DatabaseAccessComponent(string name, ICallflow callflow, ICall myCall, string logHeader)
            : base(name, callflow, myCall, logHeader)
        {
        }

        /// <summary>
        /// These give direct access to the same fields the handlers overwrite, so a value written
        /// here between runs is replaced at the next run if a handler is present.
        /// </summary>
        public bool UseConnectionString { get => useConnectionString; set => useConnectionString = value; }
        public string ConnectionString { get => connectionString; set => connectionString = value; }
        public string Server { get => server; set => server = value; }
        public int Port { get => port; set => port = value; }
        public string Database { get => database; set => database = value; }
        public string UserName { get => userName; set => userName = value; }
        public string Password { get => password; set => password = value; }

        public string SqlStatement { get; set; } = string.Empty;
        public SqlStatementTypes StatementType { get; set; } = SqlStatementTypes.Query;
        /// <summary>
        /// Each entry becomes one DbParameter through CreateParameter on every run. Entries are
        /// added to the command in list order.
        /// </summary>
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        /// <summary>Command timeout in seconds.</summary>
        public int Timeout { get; set; } = 30;

        /// <summary>
        /// Rows are in reader order, with one value per column and DBNull stored as null. A new
        /// list is assigned at the start of each run, so a reference taken earlier keeps the
        /// previous run's rows.
        /// </summary>
        public List<List<object>> QueryResult { get; private set; } = new List<List<object>>();
        /// <summary>
        /// Holds the count from ExecuteNonQueryAsync. It is reset to 0 at each run and stays 0 for
        /// Query and Scalar statements.
        /// </summary>
        public int NonQueryResult { get; private set; }
        /// <summary>
        /// Null both when the statement returns no row and when the first value is database NULL.
        /// </summary>
        public object ScalarResult { get; private set; }

        public StringExpressionHandler ConnectionStringHandler { set => connectionStringHandler = value; }
        public StringExpressionHandler ServerHandler { set => serverHandler = value; }
        public IntegerExpressionHandler PortHandler { set => portHandler = value; }
        public StringExpressionHandler DatabaseHandler { set => databaseHandler = value; }
        public StringExpressionHandler UserNameHandler { set => userNameHandler = value; }
        public StringExpressionHandler PasswordHandler { set => passwordHandler = value; }
        public StringExpressionHandler SqlStatementHandler { set => sqlStatementHandler = value; }

        /// <summary>
        /// Called once per run, after the fields are refreshed. ExecuteStart opens the returned
        /// connection itself and disposes it when the statement ends or fails.
        /// </summary>
        protected abstract DbConnection CreateConnection();

        /// <summary>
        /// Called once for each entry of Parameters on every run, after the connection is open, so
        /// each value is taken at that moment.
        /// </summary>
        protected abstract DbParameter CreateParameter(Parameter parameter);

        /// <summary>
        /// The results are reset first, so a run that throws leaves them empty rather than holding
        /// the previous run's values. The using blocks dispose the reader, command and connection
        /// on both success and failure, and any exception escapes to the flow.
        /// </summary>
        private async Task<EventResults> ExecuteStart()
        {
            QueryResult = new List<List<object>>();
            NonQueryResult = 0;
            ScalarResult = null;
            // The handlers must run before CreateConnection so the connection is built from this
            // run's values.
            if (connectionStringHandler != null) connectionString = connectionStringHandler();
            if (serverHandler != null) server = serverHandler();
            if (portHandler != null) port = portHandler();
            if (databaseHandler != null) database = databaseHandler();
            if (userNameHandler != null) userName = userNameHandler();
            if (passwordHandler != null) password = passwordHandler();
            if (sqlStatementHandler != null) SqlStatement = sqlStatementHandler();

            // Only the statement type and text are logged; the credentials are not.
            logFormatter.Trace("Start executing component with StatementType='" + StatementType + "' - SqlStatement='" + SqlStatement + "'");
            using (DbConnection connection = CreateConnection())
            {
                await connection.OpenAsync();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = SqlStatement;
                    // A Timeout of 0 or below leaves the provider's default CommandTimeout in
                    // place. For example, Timeout=0 skips the assignment, while Timeout=30 sets 30
                    // seconds.
                    if (Timeout > 0)
                    {
                        command.CommandTimeout = Timeout;
                    }
                    foreach (Parameter parameter in Parameters)
                    {
                        command.Parameters.Add(CreateParameter(parameter));
                    }
                    switch (StatementType)
                    {
                        case SqlStatementTypes.NonQuery:
                            NonQueryResult = await command.ExecuteNonQueryAsync();
                            logFormatter.Trace("End executing component with NonQueryResult=" + NonQueryResult);
                            break;
                        case SqlStatementTypes.Scalar:
                            object scalar = await command.ExecuteScalarAsync();
                            // ExecuteScalarAsync gives DBNull for a NULL value; mapping it to null
                            // makes a NULL value and "no row" look the same to the flow.
                            ScalarResult = scalar is DBNull ? null : scalar;
                            logFormatter.Trace("End executing component with ScalarResult='" + ScalarResult + "'");
                            break;
                        default:
                            // The reader is disposed before the count is logged. QueryResult is
                            // filled row by row, so if reading fails partway, the rows read so far
                            // stay in the list.
                            using (DbDataReader reader = await command.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    var row = new List<object>(reader.FieldCount);
                                    for (int i = 0; i < reader.FieldCount; i++)
                                    {
                                        // For example, a row (5, NULL, 'x') is stored as [5, null,
                                        // "x"].
                                        row.Add(reader.IsDBNull(i) ? null : reader.GetValue(i));
                                    }
                                    QueryResult.Add(row);
                                }
                            }
                            logFormatter.Trace("End executing component with " + QueryResult.Count + " rows");
                            break;
                    }
                }
            }
            // Reached only when the statement succeeded; a failure has already thrown past this
            // point.
            return EventResults.MoveToNextComponent;
        }

        /// <summary>
        /// The dialer overload and the call overload both run the same statement, so this step
        /// works without a call.
        /// </summary>
        public override Task<EventResults> Start(Dictionary<string, Variable> variableMap) => ExecuteStart();

        public override Task<EventResults> Start(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ExecuteStart();

        /// <summary>
        /// Events that arrive while this step is current do not change the flow: they all answer
        /// MoveToNextComponent. OnCallTerminated is processed rather than ignored, but it gives the
        /// same result.
        /// </summary>
        public override Task<EventResults> OnDTMFReceived(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, char digit) => IgnoreDTMFReceivedEventWithResult(digit, EventResults.MoveToNextComponent);

        public override Task<EventResults> OnPromptPlayed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnPromptPlayed), EventResults.MoveToNextComponent);

        public override Task<EventResults> OnTransferFailed(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => IgnoreEventWithResult(nameof(OnTransferFailed), EventResults.MoveToNextComponent);

        public override Task<EventResults> OnMakeCallResult(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, bool result) => IgnoreMakeCallResult(result, EventResults.MoveToNextComponent);

        public override Task<EventResults> OnCallTerminated(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue) => ProcessEventWithResult(nameof(OnCallTerminated), EventResults.MoveToNextComponent);

        public override Task<EventResults> OnTimeout(TimerManager timerManager, Dictionary<string, Variable> variableMap, TempWavFileManager tempWavFileManager, PromptQueue promptQueue, object state) => IgnoreEventWithResult(nameof(OnTimeout), EventResults.MoveToNextComponent);
    }
}
