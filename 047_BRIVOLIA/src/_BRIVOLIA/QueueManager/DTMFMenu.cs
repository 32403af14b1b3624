/*
 * Turns keypad digits from a queued call into actions on its QCall, depending on the current
 * submenu. The constructor builds one key-to-action table per Submenu and a timeout for each
 * submenu. In_Call_OnDTMF looks up each digit, runs the matching action and resets the collected
 * input. While PostponeDtmf is set, digits are buffered, and PlayStored later replays them in
 * arrival order. SwitchSubmenu lets the QCall pick the submenu and arms a scheduler timer that
 * reports OnMenuTimeout. Terminate detaches the QCall, after which every entry point returns
 * without acting.
 */
using System;
using System.Collections.Generic;
using _BRIVOLIA.QueueManager.Misc;
using _BRIVOLIA.QueueManager.QmInterfaces;
using Microsoft.Extensions.Logging;

namespace _BRIVOLIA.QueueManager
{
    public class DTMFMenu
    {
        private readonly Dictionary<Submenu, Dictionary<char, Action<DTMFMenu>>> _menu = new Dictionary<Submenu, Dictionary<char, Action<DTMFMenu>>>();
        /// <summary>
        /// Seconds of inactivity allowed per submenu; zero means no timer is armed, as for Main.
        /// </summary>
        private readonly Dictionary<Submenu, uint> timeouts = new Dictionary<Submenu, uint>();
        private readonly ILogger<DTMFMenu> logger;
        private readonly IScheduler scheduler;
        private Submenu _state;
        private QCall _qcall;
        private ScheduledTask _timeout_task;
        /// <summary>
        /// Digits collected since the last action ran; in CBNumberEnter this builds up the typed
        /// number.
        /// </summary>
        private string _dtmf_input = "";
        private readonly List<Dtmf> _storedDtmfs = new();
        public bool PostponeDtmf;

        public Submenu SubMenu { get { return _state; } }
        public string Input { get { return _dtmf_input; } }

        internal DTMFMenu(ILogger<DTMFMenu> logger, IQCfgMgr cfgMgr, IScheduler scheduler, QCall qc)
        {
            this.logger = logger;
            
            timeouts.Add(Submenu.Main, 0);
            timeouts.Add(Submenu.CBReq, 30);
            timeouts.Add(Submenu.CBNumberEnter, 60);

            _menu.Add(Submenu.Main, new Dictionary<char, Action<DTMFMenu>>());
            _menu.Add(Submenu.CBReq, new Dictionary<char, Action<DTMFMenu>>());
            _menu.Add(Submenu.CBNumberEnter, new Dictionary<char, Action<DTMFMenu>>());
            _menu[Submenu.Main].Add('1', m => m._qcall.UserRequestedNextMusic());
            _menu[Submenu.Main].Add('8', m => m._qcall.UserRequestedAnnounce());
            _menu[Submenu.Main].Add('*', m => m._qcall.UserRequestedNoAnswer());
            _menu[Submenu.Main].Add('2', m => m._qcall.UserRequestedCallback());
            if (cfgMgr.IsCCE())
            {
                // The '3' key exists only when cfgMgr.IsCCE() is true at construction time.
                _menu[Submenu.Main].Add('3', m => m._qcall.OptOutCallRecording());
            }
            // Confirming cancels the CBReq timer first, so a pending OnMenuTimeout is not reported
            // after the request is confirmed.
            _menu[Submenu.CBReq].Add('*', m =>
            {
                logger.LogTrace("DTMF: CBReq.OnStar");
                if (m._timeout_task != null)
                {
                    scheduler.CancelScheduledTask(m._timeout_task);
                    m._timeout_task = null;
                }
                m._qcall.UserConfirmedCallbackRequest();
            });
            _menu[Submenu.CBReq].Add('#', m => m._qcall.UserCancelledCallbackReq());
            _menu[Submenu.CBReq].Add('0', m => m.SwitchSubmenu(Submenu.CBNumberEnter));
            // '?' is the fallback entry: any other key pressed in CBReq plays the NOACTPERF
            // prompt.
            _menu[Submenu.CBReq].Add('?', m => m._qcall.PlayPrompt(new Prompt_Info("NOACTPERF")));
            _menu[Submenu.CBNumberEnter].Add('#', m =>
            {
                // The input already ends with the '#' that triggered this, so typing 5, 5, 1, #
                // passes "551#".
                m._qcall.UserEnteredCBNumber(m._dtmf_input);
                m.SwitchSubmenu(Submenu.CBReq);
            });
            this.scheduler = scheduler;
            _qcall = qc;
        }

        public void Terminate()
        {
            try
            {
                if (_qcall != null)
                {
                    _qcall = null;
                }
                if (_timeout_task != null)
                {
                    scheduler.CancelScheduledTask(_timeout_task);
                    _timeout_task = null;
                }
            }
            catch (Exception) { }
        }

        internal void PlayStored()
        {
            foreach(Dtmf d in _storedDtmfs) {
                In_Call_OnDTMF(d);
            }
            _storedDtmfs.Clear();
        }

        internal void In_Call_OnDTMF(Dtmf dtmf)
        {
            if (_qcall == null) return;

            // A null digit is dropped; a postponed one is kept for PlayStored instead of being
            // handled now.
            if (dtmf == null || PostponeDtmf)
            {
                if (dtmf != null)
                {
                    _storedDtmfs.Add(dtmf);
                    logger.LogTrace("Call {Id}: Postponed DTMF - '{Code}'/{Duration}", _qcall.InCallGUID, dtmf.code, dtmf.duration);
                }
                return;
            }
            
            logger.LogTrace("Call {Id} ({State}): Received DTMF - '{Code}'/{Duration}", _qcall.InCallGUID, _state, dtmf.code, dtmf.duration);
            char c = dtmf.code;
            // Unmatched digits stay appended: in Main, pressing 5 then 1 runs the '1' action with
            // "51" logged as the input, and then clears it.
            _dtmf_input = _dtmf_input + c;
            Action<DTMFMenu> a;
            // An exact key wins; otherwise the submenu's '?' entry, if there is one, handles the
            // digit.
            if (!_menu[_state].TryGetValue(c, out a) && !_menu[_state].TryGetValue('?', out a))
            {
                a = null;
            }
            if (a != null)
            {
                logger.LogTrace("DTMF: Performing action for input {Value}", _dtmf_input);
                a(this);
                logger.LogTrace("DTMF: Performed action for input {Value}", _dtmf_input);
                _dtmf_input = "";
            }
            else if (logger.IsEnabled(LogLevel.Trace))
            {
                logger.LogTrace("DTMF: no action on this code; possible codes are: {Data}", Misc.Helpers.Print(_menu[_state].Keys, ", "));
            }
        }

        public void SwitchSubmenu(Submenu submenu)
        {
            if (_qcall == null) return;
            CancelTimeout();
            // The QCall decides which submenu is actually entered, so _state may differ from the
            // requested one, and the timeout is looked up for that result.
            _state = _qcall.OnMenuChange(submenu);
            if (timeouts[_state] > 0)
            {
                // Timeout values are multiplied by 1000, so CBNumberEnter's 60 is scheduled as
                // 60000.
                _timeout_task = scheduler.ScheduleTaskIn(Timeout, timeouts[_state] * 1000);
            }
        }

        private void Timeout()
        {
            if (_qcall != null)
                _qcall.OnMenuTimeout(_state);
        }

        private void CancelTimeout()
        {
            if (_timeout_task != null)
            {
                scheduler.CancelScheduledTask(_timeout_task);
                _timeout_task = null;
            }
        }

    }

}
