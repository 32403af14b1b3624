/*
 * Carries one PMS action for one extension: a function type, the extension number and a dictionary
 * of named values. The dictionary keys are the string constants declared here.
 */
using System.Collections.Generic;

namespace syleZa
{
    public class MyPmsObj
    {
        private FctType _fctType;
        private string _extNo;
        private Dictionary<string, string> _variables;

        public const string FNameVar = "FNAME";
        public const string LNameVar = "LNAME";
        public const string TOExtVar = "TOEXT";
        public const string MoveStat = "MOVESTAT";
        public const string TimeVar = "TIME";
        public const string RestrStatVar = "RESTRSTAT";
        public const string MessWaitStat = "MESSWAITSTAT";
        public const string DNDstate = "DNDSTATE";

        /// <summary>
        /// Only a non-null key adds an entry, so a call without a key starts with an empty
        /// dictionary. A key given without a value is stored with a null value.
        /// </summary>
        public MyPmsObj(FctType fctType, string extNo, string key = null, string value = null)
        {
            this._fctType = fctType;
            this._extNo = extNo;
            this._variables = new Dictionary<string, string>();

            if (key != null)
            {
                this._variables.Add(key, value);
            }
        }

        public Dictionary<string, string> Variables
        {
            get { return _variables; }
        }

        public string ExtNo
        {
            get { return _extNo; }
            set { _extNo = value; }
        }
        public FctType FuctionType
        {
            get { return _fctType; }
        }
    }
}
