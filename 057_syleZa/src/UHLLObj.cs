/*
 * Holds one parsed LogicLink frame: a header with message type, dmm, transaction and sequence
 * number, then a list of data fields, each with an id, a declared length and its text.
 * SupportedMess and DFID name the numeric message types and field ids the code compares against.
 * DFIDData groups field values as strings.
 */
using System.Collections.Generic;

namespace syleZa
{
    public class UHLLObj
    {
        public ushort messType;    //2 digits
        public string dmm;          //3 digits
        public int transaction;     //4 digits
        public int seqNo;           //4 digits
        public List<UhllMess> messageList;

        /// <summary>
        /// The list is created here so the parser can add fields at once. A frame whose ETX comes
        /// straight after the header keeps the list empty.
        /// </summary>
        public UHLLObj() 
        {
            messageList = new List<UhllMess>();
        }
    }

    public class UhllMess 
    {
        public int dfID;            //3 digit
        public int length;          //3 digit
        public string data;
    }

    public class SupportedMess
    {
        public const ushort CheckInRoom = 14;
        public const ushort CheckOutRoom = 15;
        public const ushort MaidCode = 17;
        public const ushort RoomMove = 18;
        public const ushort DND = 19;
        public const ushort RqMessCount = 22;
        public const ushort GuestMessStat = 28;
        public const ushort NewMessNotif = 36;
        public const ushort RestrictPhone = 60;
        public const ushort ACKMess = 45;
        public const ushort NACKMess = 46;
    }

    public class DFID
    {
        public const int FullName = 8;
        public const int genStat = 144;
        public const int NewStationNo = 165;
        public const int StationNO = 174;
        public const int UnrMessCount = 171;
    }

    public struct DFIDData 
    {
        public string FulName;
        public string GenStat;
        public string unrMessCount;
        public string NewExtNumber;
        public string ExtNumber;

        /// <summary>
        /// The int argument is never read. The constructor only sets every field to an empty
        /// string, so none is left null.
        /// </summary>
        public DFIDData(int i) 
        {
            FulName = string.Empty;
            GenStat = string.Empty;
            unrMessCount = string.Empty;
            NewExtNumber = string.Empty;
            ExtNumber = string.Empty;
        }
    }
}
