/*
 * Bundles an AudioInfo with a timestamp and an integer status; it holds data only.
 */
using MyPhone.Notifications;
using NLog;
using System;
using WebMeetingBridge;
using DateTime = System.DateTime;

namespace WebMeetingBridge.ClusterManager;

public class AudioTranscodeItem
{
	public AudioInfo AudioInfo { get; set; }
	public DateTime Ts { get; set; }
	public int Status { get; set; }
}
