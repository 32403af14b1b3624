/*
 * Turns prompt descriptions into lists of audio file paths and plays them on a queue call one
 * batch at a time. PromptBuilder looks up prompt IDs in the phone system's prompt sets and falls
 * back to the ERROR prompt. It also speaks quantities as words built from number prompts.
 * PromptsPlayer keeps a queue of batches in which only the head is playing. When the head
 * finishes, OnPromptPlayed removes it, hands its follow-up action to the scheduler and starts the
 * next batch. A repeating timer announces the caller's queue position until Stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using _BRIVOLIA.QueueManager.Misc;
using SOLLAVEX.Configuration;

namespace _BRIVOLIA.QueueManager {

  public static class PromptBuilder
  {
    /// <summary>
    /// Resolved once, on first use. If the lookup throws, both stay null and the lookup is tried
    /// again on the next call.
    /// </summary>
    private static string _promptsPath;
    private static string _setsPath;

    private static void PreparePaths()
    {
      try
      {
        if (_promptsPath == null)
        {
          _promptsPath = PhoneSystem.Root.GetParameterValue("IVRPROMPTPATH");
          _setsPath = Path.Combine(_promptsPath, "Sets");
        }
      }
      catch { }
    }

    /// <summary>
    /// ONHOLD maps to the configured music-on-hold file, or onhold.wav, under the prompts folder.
    /// Any other ID is looked up in the set. An unknown ID that names an existing file is returned
    /// as is. Everything else falls back to the set's ERROR prompt.
    /// </summary>
    private static string GetPromptFile(ILogger logger, PromptSet ps, string id)
    {
      PreparePaths();
      if (id == "ONHOLD")
      {
        string file = null;
        try
        {
          file = PhoneSystem.Root.GetParameterValue("MUSICONHOLDFILE");
        }        
        catch(Exception ex)
        {
          LogMessages.Exception(logger, "PromptBuilder.GetPromptFile", ex);
        }
        file = file ?? "onhold.wav";
        return Path.Combine(_promptsPath, file);
      }
      Prompt pt = null;
      try
      {
        // An ArgumentException from this lookup is swallowed and treated like an unknown ID.
        pt = ps.GetPromptByID(id);
        if (pt == null && File.Exists(id))
        {
          return id;
        }
      }
      catch (ArgumentException)
      {
      }
      if (pt == null)
      {
        id = "ERROR";
        pt = ps.GetPromptByID(id);
      }
      return Path.Combine(_setsPath, ps.Folder, pt.Filename);
    }

    /// <summary>
    /// Reads a number digit by digit, one prompt file per digit.
    /// </summary>
    private static void MakeNumber(ILogger logger, Number num, List<string> lst, PromptSet ps)
    {
      foreach (Digit d in num)
      {
        lst.Add(GetPromptFile(logger, ps, d.ToPrompt()));
      }
    }

    /// <summary>
    /// Speaks a quantity in words. Millions and thousands recurse on their three-digit group,
    /// followed by hundreds, an AND after a larger group, and the last two digits. For example,
    /// 1234 gives NUM_1, NUM_THSND, NUM_2, NUM_HNDR, NUM_AND, NUM_30+, NUM_4. Negative values add
    /// nothing.
    /// </summary>
    private static void MakeQty(ILogger logger, int qty, List<string> lst, PromptSet ps)
    {
      if (qty == 0)
      {
        lst.Add(GetPromptFile(logger, ps, "NUM_0"));
      }
      else
      {
        bool hasHundreds = false;
        if (qty >= 1000000)
        {
          MakeQty(logger, (qty / 1000000) % 1000, lst, ps);
          lst.Add(GetPromptFile(logger, ps, "NUM_MLN"));
          qty %= 1000000;
          hasHundreds = true;
        }

        if (qty >= 1000)
        {
          MakeQty(logger, (qty / 1000) % 1000, lst, ps);
          lst.Add(GetPromptFile(logger, ps, "NUM_THSND"));
          qty %= 1000;
          hasHundreds = true;
        }

        if (qty >= 100)
        {
          lst.Add(GetPromptFile(logger, ps, "NUM_" + (qty / 100).ToString()));
          lst.Add(GetPromptFile(logger, ps, "NUM_HNDR"));
          qty %= 100;
        }

        // hasHundreds is set only by a million or thousand group. So 105 gives NUM_1, NUM_HNDR,
        // NUM_5, while 1005 gives NUM_1, NUM_THSND, NUM_AND, NUM_5.
        if (hasHundreds && qty > 0)
        {
          lst.Add(GetPromptFile(logger, ps, "NUM_AND"));
        }

        if (qty > 0 && qty < 20)
        {
          lst.Add(GetPromptFile(logger, ps, "NUM_" + qty.ToString()));
        }
        else
        if (qty >= 20)
        {
          // Tens with a nonzero unit use the "+" form followed by the unit, e.g. 47 gives NUM_40+
          // then NUM_7. An exact ten such as 40 gives only NUM_40.
          int d = qty % 10;
          int tens = qty - d;
          if (d > 0)
          {
            lst.Add(GetPromptFile(logger, ps, "NUM_" + tens.ToString() + "+"));
            lst.Add(GetPromptFile(logger, ps, "NUM_" + d.ToString()));
          }
          else
          {
            lst.Add(GetPromptFile(logger, ps, "NUM_" + tens.ToString()));
          }
        }
      }
    }

    /// <summary>
    /// Picks the set whose Folder equals the requested folder. Failing that, it uses the system
    /// default set named by ACPRMSET, and failing that, the first set. Every set except the one
    /// returned is disposed with the array. Returns null when no sets exist or the lookup throws.
    /// </summary>
    private static PromptSet GetPromptSet(ILogger logger, string prompt_folder)
    {
      try
      {
        using IArrayDisposer<PromptSet> proms = PhoneSystem.Root.GetPromptSets().GetDisposer();
        if (proms.Length == 0)
        {
          logger.LogTrace("GetPromptSet error: No prompt sets are defined!");
          return null;
        }

        string fallback_folder = null;
        string folder;
        if (!string.IsNullOrEmpty(prompt_folder))
        {
          folder = prompt_folder;
          logger.LogTrace("Using prompts path '{Path}'", folder);
        }
        else
        {
          folder = (fallback_folder = PhoneSystem.Root.GetParameterValue("ACPRMSET"));
        }

        PromptSet ps = proms.FirstOrDefault((PromptSet x) => x.Folder == folder);
        if (ps != null)
        {
          // Excluded so that disposing the array leaves the returned set usable by the caller.
          proms.ExcludeFromDispose(ps);
          return ps;
        }        

        // Skipped when no folder was requested, because the default folder has already been tried.
        if (fallback_folder == null)
        {
          // if specified path is not found, revert to the system default prompt set
          logger.LogTrace("Prompt set for the specified path '{Path}' is not found, trying to find system deault prompt set", folder);
          folder = PhoneSystem.Root.GetParameterValue("ACPRMSET");
          ps = proms.FirstOrDefault((PromptSet x) => x.Folder == folder);
          if (ps != null)
          {
            proms.ExcludeFromDispose(ps);
            return ps;
          }
        }

        ps = proms.First();
        logger.LogTrace("System default prompt set for the specified path '{Path}' is not found, the first one is taken: {Value}", folder, ps.PromptSetName);
        proms.ExcludeFromDispose(ps);
        return ps;
      }
      catch(Exception ex)
      {
        LogMessages.Exception(logger, "GetPromptSet", ex);
      }
      return null;
    }

    /// <summary>
    /// Without a prompt set, the result is the single entry ERROR, which is a prompt ID rather than
    /// a path. Numbers are read digit by digit and quantities in words. Files are passed through
    /// unchecked, and anything else is resolved as a prompt ID.
    /// </summary>
    internal static List<string> GetPrompts(ILogger logger, string prompt_folder, params Prompt_Info[] prompts)
    {
      List<string> lst = new List<string>();
      PromptSet ps = GetPromptSet(logger, prompt_folder);
      if (ps == null)
      {
        lst.Add("ERROR");
        return lst;
      }

      foreach (Prompt_Info pi in prompts)
      {
        if (pi.Is_Number)
        {
          MakeNumber(logger, pi.Number, lst, ps);
        }
        else
        if (pi.Is_Qty)
        {
          MakeQty(logger, pi.Qty, lst, ps);
        }
        else
        if (pi.Is_File)
        {
          lst.Add(pi.String);
        }
        else
        {
          lst.Add(GetPromptFile(logger, ps, pi.String));
        }        
      }
      return lst;
    }
  }

  internal class PromptsPlayer {
    private readonly ILogger logger;
    private readonly IScheduler scheduler;
    private readonly QCall _qc;
    /// <summary>
    /// Pending position announcement. At most one is scheduled at a time.
    /// </summary>
    private ScheduledTask _announce;
    /// <summary>
    /// Set by Stop. Afterwards, announcements neither play nor reschedule.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Batches in play order. The head is the one playing, and only it holds a nonzero id.
    /// </summary>
    private readonly List<PromptData> _prompt_act = new List<PromptData>();

    private class PromptData {
      /// <summary>
      /// The id of the batch while it plays. It stays 0 while the batch is spooled.
      /// </summary>
      internal int _pid;
      internal Prompt_Info[] _prompts;
      internal Action _action;
    }

    internal PromptsPlayer(ILogger logger, IScheduler scheduler, QCall qc)
    {
      this.logger = logger;
      this.scheduler = scheduler;
      _qc = qc;
    }

    /// <summary>
    /// Queues prompts with an action to run after they finish. If no queued batch has an action,
    /// the queued plain prompts are dropped and this batch plays at once. Otherwise it waits behind
    /// the batches that have actions. The id is reserved inside the lock, and playback is requested
    /// outside it.
    /// </summary>
    internal void PlayPromptAndDo(Action act, params Prompt_Info[] prompts)
    {
      PromptData ppd = new PromptData();
      ppd._action = act;
      ppd._prompts = prompts;
      ppd._pid = 0;
      lock (_prompt_act)
      {
        if (_prompt_act.All(pdd => pdd._action == null))
        {
          _prompt_act.Clear();
        }
        if (_prompt_act.Count == 0)
        {
          ppd._pid = _qc.GetPromptId();
          LogMessages.AudioPromptAdded(logger, ppd._pid, _qc, Helpers.Print(prompts, ", "), "are playing");
        }
        else
        {
          LogMessages.AudioPromptAdded(logger, 0, _qc, Helpers.Print(prompts, ", "), "spooled");
        }
        _prompt_act.Add(ppd);
      }
      if (ppd._pid != 0)
      {
        // The id returned by PlayPrompt replaces the reserved one, so OnPromptPlayed can match it.
        ppd._pid = _qc.PlayPrompt(ppd._pid, prompts);
      }
    }

    /// <summary>
    /// Plays at once when nothing is queued. Otherwise the batch is spooled, or, when if_empty is
    /// set, dropped. Position announcements use the dropping mode, so they never pile up behind
    /// other prompts.
    /// </summary>
    internal void PlayPrompt(bool if_empty, params Prompt_Info[] prompts)
    {
      PromptData ppd = new PromptData();
      ppd._action = null;
      ppd._prompts = prompts;
      ppd._pid = 0;
      lock (_prompt_act)
      {
        if (_prompt_act.Count == 0)
        {
          ppd._pid = _qc.GetPromptId();
          LogMessages.AudioPromptAdded(logger, ppd._pid, _qc, Helpers.Print(prompts, ", "), "are playing");
          _prompt_act.Add(ppd);
        }
        else
        if (!if_empty)
        {
          LogMessages.AudioPromptAdded(logger, 0, _qc, Helpers.Print(prompts, ", "), "spooled");
          _prompt_act.Add(ppd);
        }
        else
        {
          LogMessages.AudioPromptAdded(logger, 0, _qc, Helpers.Print(prompts, ", "), "are skipped");
        }
      }
      if (ppd._pid != 0)
      {
        ppd._pid = _qc.PlayPrompt(ppd._pid, prompts);
      }
    }

    /// <summary>
    /// Ignores ids that are not queued, such as a batch dropped by PlayPromptAndDo. Otherwise it
    /// removes entries up to and including the finished one and hands that batch's action to the
    /// scheduler instead of running it under the lock. It then starts the next queued batch and
    /// stores its new id.
    /// </summary>
    internal void OnPromptPlayed(int pid)
    {
      LogMessages.AudioPlayed(logger, pid, _qc);
      lock (_prompt_act)
      {
        if (!_prompt_act.Any(x => x._pid == pid))
        {
          return;
        }
        PromptData ppd = null;
        while (_prompt_act.Count > 0)
        {
          ppd = _prompt_act.First();
          _prompt_act.Remove(ppd);
          if (ppd._pid == pid)
          {
            break;
          }
          else
          {
            ppd = null;
          }
        }
        if (ppd == null)
        {
          return;
        }
        if (ppd._action != null)
        {
          scheduler.AddImmediateTask(ppd._action);
        }
        ppd = _prompt_act.FirstOrDefault();
        if (ppd != null)
        {
          ppd._pid = _qc.PlayPrompt(ppd._prompts);
          LogMessages.AudioPlaying(logger, ppd._pid, _qc, Helpers.Print(ppd._prompts, ", "));
        }
      }
    }

    /// <summary>
    /// Plays the intro file when it is enabled. With PlayFullIntroPrompt, the queue call's
    /// OnIntroPromptPlayed runs once the intro finishes; without it, the intro is only queued.
    /// </summary>
    internal void Start()
    {
      CallsQ cq = _qc.OwnerQueue;
      if (cq.QCfg.EnableIntro)
      {
        Prompt_Info pi = new Prompt_Info(cq.QCfg.IntroFile, is_file: true);
        if (cq.PlayFullIntroPrompt)
        {
          PlayPromptAndDo(_qc.OnIntroPromptPlayed, pi);
        }
        else
        {
          PlayPrompt(if_empty: false, pi);
        }
      }
    }

    /// <summary>
    /// Cancels the announcement timer and stops audio only if something is queued. Once _disposed
    /// is set, PlayAnnouncement returns at once and Reschedule only cancels.
    /// </summary>
    internal void Stop()
    {
      if(_announce != null)
      {
        scheduler.CancelScheduledTask(_announce);
      }
      _announce = null;
      if(_prompt_act.Count > 0)
      {
        _qc.StopPlaying();
      }
      _disposed = true;
    }

    /// <summary>
    /// Timer callback. It announces the position only when announcements are enabled and the caller
    /// is in the main menu and ready for polling. It skips the announcement if another prompt is
    /// queued, and always schedules the next one. Positions are zero-based, so position 0 is spoken
    /// as 1; a negative position announces nothing.
    /// </summary>
    internal void PlayAnnouncement()
    {
      CallsQ cq = _qc.OwnerQueue;
      if(_disposed || cq == null)
      {
        return;
      }
      if (cq.QCfg.AnnounceQueuePosition)
      {
        if (_qc.IsInMainMenu && _qc.IsReadyForPolling)
        {
          int position = cq.GetCallPosition(_qc);
          if (position >= 0)
          {

            Prompt_Info[] atpos = new Prompt_Info[]
            {
              "YOUR_AT_POSITION",
              position + 1,
              "QUEUE_TOBE_CONNECTED"
            };
            PlayPrompt(true, atpos);
          }           
        }
      }
      Reschedule(cq);
    }

    internal void Reschedule(CallsQ cq)
    {
      if(_announce != null)
      {
        scheduler.CancelScheduledTask(_announce);
      }
      _announce = null;
      if (_disposed)
      {
        return;
      }
      // Interval in seconds, with a minimum of 10: 0 or 5 becomes 10, and 30 gives a 30000 ms
      // delay.
      ushort intr = cq.QCfg.AnnouncementInterval;
      if (intr < 10)
      {
        intr = 10;
      }
      _announce = scheduler.ScheduleTaskIn(PlayAnnouncement, 1000 * (int)intr);
    }
  }
}
