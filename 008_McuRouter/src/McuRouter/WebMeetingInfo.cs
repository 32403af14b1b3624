/*
 * Sums up one finished meeting from its usage records. Remote-control and streamer clients are
 * left out of the participant list. The organizer's record, or the first participant's if the
 * organizer never joined, supplies bandwidth, MCU and recording flag. A single pass over the
 * participants then finds the start, end, peak count, open-link joins and distinct invited emails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using DataLayer;

namespace McuRouter
{
  public class WebMeetingInfo
  {
    public MeetingUsageData MudOrganizer { get; private set; }
    public List<MeetingUsageData> MudParticipants { get; private set; }    
    public DateTime MeetingBegin {get; private set; }
    public DateTime MeetingEnd {get; private set; }
    public int Duration { get; private set; }
    public int Invites { get; private set; }
    public int MaxParticipants { get; private set; }
    public int InvitedParticipants { get; private set; }
    public int OpenLinks { get; private set; }
    public string Mcu { get; private set; }
    public int BandwidthUp { get; private set; }
    public int BandwidthDown { get; private set; }
    public bool Recorded { get; private set; }
    public SortedDictionary<string, Participant> Invitees { get; private set; }

    private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Throws when no usage record belongs to a real participant, which marks the meeting as
    /// already processed.
    /// </summary>
    public WebMeetingInfo(List<MeetingUsageData> mudList, Meeting meeting)
    {
      Invitees = new SortedDictionary<string, Participant>();
      MudParticipants = new List<MeetingUsageData>();
      MudOrganizer = null;
      // Quick meetings keep an empty invitee list, so Invites becomes 1.
      if (!meeting.QuickMeeting)
      {
        Invitees = new SortedDictionary<string, Participant>(meeting.Participants);
      }

      foreach (MeetingUsageData mud in mudList)
      {
        // A null user agent counts as empty, so that record is kept as a participant.
        string userAgent = mud.UserAgent?.ToLowerInvariant() ?? "";
        if (userAgent.IndexOf("wmremotecontrol-", StringComparison.Ordinal) < 0 &&
           userAgent.IndexOf("wmstreamer-", StringComparison.Ordinal) < 0)
          MudParticipants.Add(mud);
        // The organizer test covers every record, including excluded clients. When several records
        // carry the flag, the last one wins.
        if (mud.Organizer)
          MudOrganizer = mud;
      }
      MyLog.Debug("Meeting participants: " + MudParticipants.Count);
      if (MudParticipants.Count < 1)
        throw new Exception("Meeting is already processed: " + meeting.MeetingId);

      if (MudOrganizer == null)
      {
        MyLog.Debug("Organizer never connected, getting info from first participant connected");
        MudOrganizer = MudParticipants[0];
      }

      BandwidthDown = MudOrganizer.KbRx;
      BandwidthUp = MudOrganizer.KbTx;
      Mcu = MudOrganizer.Mcu;
      Recorded = MudOrganizer.Recorded;
      
      // Sentinels: any participant's Ts is earlier than MaxValue and any end time is later than
      // MinValue.
      MeetingBegin = DateTime.MaxValue;
      MeetingEnd = DateTime.MinValue;
      Dictionary<string, int> invited = new Dictionary<string, int>();
      for (int i = 0; i < MudParticipants.Count; i++)
      {
        MeetingUsageData mudParticipant = MudParticipants[i];
        // Keys longer than 24 characters count as open-link joins. The others are keyed by email,
        // so a user who joins three times counts once in InvitedParticipants.
        if (mudParticipant.MeetingKey.Length > 24)
          OpenLinks++;
        else
          invited[mudParticipant.Email] = 1;
        if (MaxParticipants < mudParticipant.PCount)
          MaxParticipants = mudParticipant.PCount;
        if (mudParticipant.Ts < MeetingBegin)
          MeetingBegin = mudParticipant.Ts;
        // End is Ts plus Duration seconds. For example, joins at 10:00 for 600 s and at 10:05 for
        // 900 s give a begin of 10:00, an end of 10:20 and a Duration of 1200.
        if (mudParticipant.Ts.AddSeconds(mudParticipant.Duration) > MeetingEnd)
          MeetingEnd = mudParticipant.Ts.AddSeconds(mudParticipant.Duration);
      }
      Duration = Convert.ToInt32(MeetingEnd.Subtract(MeetingBegin).TotalSeconds);
      Invites = Invitees.Count + 1;//Invitees count must account for the organizer, too
      InvitedParticipants = invited.Count;
    }
  }
}
