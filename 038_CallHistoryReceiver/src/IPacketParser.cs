/*
 * Declares a parser that turns a raw packet buffer into a result, given the current unfinished
 * CDRs and unbound recordings.
 */
using System.Collections.Generic;
using CallHistoryReceiver.Metadata;


namespace CallHistoryReceiver {    

    public interface IPacketParser {        
        PacketParserResult CreateFromPacket(byte[] buffer, List<CDR> unfinishedCdrList, List<Recording> unboundRecList);
    }        
}
