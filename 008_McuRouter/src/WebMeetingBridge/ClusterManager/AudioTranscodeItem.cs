/*
 * Bundles an AudioInfo with a timestamp and an integer status; it holds data only.
 */
using MyPhone.Notifications;
using MyPhoneMessages;
using NLog;
using System;
using WebMeetingBridge;

namespace WebMeetingBridge.ClusterManager;

public class AudioTranscodeItem
{
	public AudioInfo AudioInfo { get; set; }
	public DateTime Ts { get; set; }
	public int Status { get; set; }
}
