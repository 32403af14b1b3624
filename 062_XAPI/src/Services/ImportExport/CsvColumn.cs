/*
 * Describes one column of the import/export CSV: its current and old header names, its default
 * position, its flags and its get, set and validate delegates.
 */
using System;
using SOLLAVEX.Configuration;

namespace XAPI.Services.ImportExport
{
    public class CsvColumn
    {
        public CsvColumn(string name, string old, int pos, ObjectType type, string paramName, bool depr = false, bool doNotExport = false)
        {
            this.Name = name;
            this.OldName = old;
            this.DefaultPosition = pos;
            this.IsDeprecated = depr;
            this.DoNotExport = doNotExport;
            this.Type = type;
            this.Parameter = paramName;
        }
        public string Name { get; }
        public string OldName { get; }
        public int DefaultPosition { get; }
        public bool IsDeprecated { get; }
        public bool DoNotExport { get; }

        // type of the object from which we're getting field
        internal ObjectType Type { get; }
        // name of the field from target object
        internal string Parameter { get; }

        /// <summary>
        /// Assignable only inside this assembly, so the delegates are wired up after construction.
        /// </summary>
        public SetProc SetFunction { get; internal set; }
        public GetProc GetFunction { get; internal set; }
        public ValidateProc ValidateFunction { get; internal set; }

        /// <summary>
        /// Shows the column as a spreadsheet letter using zero-based positions from 'A'; for
        /// example, position 2 gives "C" and position 27 gives "A" then 'A'+1, which is "AB".
        /// </summary>
        public override string ToString()
        {
            var baseChar = 65;
            var coltext = "";
            if (DefaultPosition >= 26)
                coltext = $"{(char)(baseChar + DefaultPosition / 26 - 1)}";
            coltext = $"{coltext}{(char)(baseChar + DefaultPosition % 26)}";
            coltext = coltext.TrimEnd('\0');
            return string.Format("Name:{0}\nOld name:{1}\nColumn:{2}\nCode:{3}\nIsDeprecated:{4}", this.Name, this.OldName, coltext, this.Type + " " + this.Parameter, this.IsDeprecated);
        }
    }

}
