/*
 * Contract for packets: built from received bytes, serialised for sending, and notified of
 * receipt, send result and errors.
 */
using System;
using System.Net;

namespace TelvoRa.Udp
{
	public interface INetPacket
	{
		INetPacket BuildFrom ( byte[] data, int length );
		byte [] GetData ( ref int size );
		EndPoint GetRemoteEndpoint ();
		void SetLocalEndpoint ( EndPoint local );
		void OnReceived ( EndPoint from );
		void OnSent ( bool result );
		void OnError ( string msg, Exception e );
	}
}
