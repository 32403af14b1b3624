/*
 * A write-only LibTiff output stream that sends bytes to the output file of the T2P object passed
 * as client data. Read and Size return -1, and Close does nothing, so the output file stays open
 * for its owner. When output is disabled or no file is set, writes are dropped and Seek reports
 * the requested offset.
 */
using BitMiracle.LibTiff.Classic;
using System;
using System.IO;

namespace _torreLin.TifToPDF
{
    class MyStream : TiffStream
    {
        public override int Read(object clientData, byte[] buffer, int offset, int count)
        {
            return -1;
        }

        public override void Write(Object clientData, byte[] buffer, int offset, int count)
        {
            T2P client = clientData as T2P;
            if (client == null)
                throw new ArgumentException("Unexpected type of client data", "clientData");

            // Only bytes actually written to the file are added to m_outputwritten.
            if ((!client.m_outputdisable) && (client.m_outputfile != null))
            {
                client.m_outputfile.Write(buffer, offset, count);
                client.m_outputwritten += count;
            }
        } // Write()


        public override long Seek(Object clientData, long offset, SeekOrigin origin)
        {
            T2P client = clientData as T2P;
            if (client == null)
                throw new ArgumentException("Unexpected type of client data", "clientData");

            if ((!client.m_outputdisable) && (client.m_outputfile != null))
                return client.m_outputfile.Seek(offset, origin);
            else
                return offset;
        } // Seek()

        public override void Close(Object clientData)
        {
        } // Close()

        public override long Size(Object clientData)
        {
            return -1; // this means we can't supply actual size for some reason
        }
    }
}
