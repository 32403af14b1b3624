/*
 * Turns script prompt requests into play_prompt service calls on the call's media dialogue, and
 * reads numbers aloud as sequences of prompt IDs. PlayPrompt resolves a prompt set, expands each
 * entry into file paths, tags the request with an ID from a shared counter and stores the
 * completion callback. CurrentPrompt later matches the reported ID and completes that callback
 * with true. A newer PlayPrompt call completes the older one with false. Entries marked as numbers
 * go through SayNumber, which reads them whole or split into digit groups. The options also
 * control whether DTMF reaches scripts while a prompt plays.
 */
using CallFlow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOLLAVEX.Configuration;

namespace CallFlowCore
{
    partial class CallPair
    {
        /// <summary>
        /// Emitted on DTMF input if not blocked by PlayPrompt
        /// </summary>
        public event Action<char> OnDTMFInput;

        /// <summary>
        /// Emitted when QDialogue reports Terminated or UpdateState detects it
        /// </summary>
        public event Action OnTerminated;

        /// <summary>
        /// Handlers queued by RunWithMedia while media is not ready. Start invokes them once, after
        /// which the list is cleared.
        /// </summary>
        private event Action OnMediaReady;
        
        /// <summary>
        /// Sends play_prompt with no files to stop playback. If SetBackgroundAudio had switched
        /// music on, play_moh is then requested again.
        /// </summary>
        private void StopCurrentPrompt()
        {
            logger.LogTrace( "Stop current prompt playback" );
            ps.ServiceCall(Connection.DN.Number,
                new Dictionary<string, string>
                {
                    ["sip_dialog_id"] = qdialogue.GetName(),
                    ["method"] = "play_prompt"
                } );

            // we only restart music if it was playing before prompt was played
            if ( backgroundmusic )
            {
                ps.ServiceCall(Connection.DN.Number,
                new Dictionary<string, string>
                {
                    ["sip_dialog_id"] = qdialogue.GetName(),
                    ["method"] = "play_moh"
                } );
            }
        }

        /// <summary>
        /// Appends prompt IDs for a non-negative number using million, thousand and hundred words,
        /// recursing for the part in front of each large word. For 1005, the thousands step
        /// recurses on 1, giving NUM_1, then adds NUM_THSND and leaves 5. Because a larger part was
        /// spoken, NUM_AND follows, then NUM_5.
        /// </summary>
        private void DecimalNumber(List<string> promptset, int num, bool unitsBeforeTens)
        {
            if (num == 0)
            { 
                promptset.Add( $"NUM_0" );
                return;
            }

            bool need_and = false;
            if ( num >= 1_000_000 )
            {
                DecimalNumber( promptset, num / 1_000_000, unitsBeforeTens );  // thousands of thousands (millions)
                promptset.Add( $"NUM_MLN" );
                num %= 1_000_000;
                need_and = true;
            }
            if (num >= 1000)
            {
                DecimalNumber( promptset, (num / 1000) % 1_000, unitsBeforeTens ); 
                promptset.Add( $"NUM_THSND" );
                num %= 1000;
                need_and = true;
            }

            // Hundreds never set need_and, so 120 gives NUM_1, NUM_HNDR, NUM_20 with no NUM_AND.
            // The AND appears only after a thousands or millions part.
            if (num >= 100)
            {
                promptset.Add( $"NUM_{num/100}" );
                promptset.Add( $"NUM_HNDR" );
                num %= 100;
            }


            if ( need_and && num > 0 )
                promptset.Add( $"NUM_AND" );

            if (num>0 && num<20)
            {
                promptset.Add( $"NUM_{num}" );
            }
            else if (num>=20)
            {
                // For 47, lowdigit is 7 and highdigit is 40. The default order gives NUM_40+ then
                // NUM_7, while the german order gives NUM_7, NUM_AND, NUM_40. A round ten such as
                // 40 gives only NUM_40 in either order.
                var lowdigit = num % 10;
                var highdigit = num - lowdigit;

                if ( unitsBeforeTens )
                {
                    if ( lowdigit > 0 )
                    {
                        promptset.Add( $"NUM_{lowdigit}" );
                        promptset.Add( $"NUM_AND" );
                    }
                    promptset.Add( $"NUM_{highdigit}" );
                }
                else
                {
                    if ( lowdigit > 0 )
                    {
                        promptset.Add( $"NUM_{highdigit}+" ); promptset.Add( $"NUM_{lowdigit}" );
                    }
                    else
                        promptset.Add( $"NUM_{highdigit}" );
                }
            }
        }

        /// <summary>
        /// Keeps only ASCII digits, optionally drops leading zeros, and reads the rest as one
        /// number. Nothing is added when no digits remain or when the digits do not fit in an int.
        /// With skip_if_zero, "000" adds nothing; without it, "000" parses to 0 and gives NUM_0.
        /// </summary>
        private void AsDecimal(List<string> promptset, IEnumerable<char> number, bool unitsBeforeTens, bool skip_if_zero = false)
        {
            var filtered = number.Where(x => char.IsAsciiDigit( x )).SkipWhile(x=>x == '0' && skip_if_zero);
            if (filtered.Any() && int.TryParse(new string(filtered.ToArray()), out var i ))
            {
                DecimalNumber( promptset, i, unitsBeforeTens );
            }
        }
        /// <summary>
        /// Reads each digit on its own, so "407" gives NUM_4, NUM_0, NUM_7.
        /// </summary>
        private void ByDigits( List<string> promptset, IEnumerable<char> number )
        {
            promptset.AddRange(
                number.Where( x => char.IsAsciiDigit( x ) ).Select(x=>$"NUM_{x}" )
            );
        }
        
        /// <summary>
        /// Splits one digit run into groups of at most max_group_len, counted from the right, so
        /// only the leftmost group can be short. For "12345" with a length of 2, the reversed
        /// digits are cut into "45", "23" and "1", and the list is then reversed to "1", "23",
        /// "45".
        /// </summary>
        private void SayGroup(List<string> promptset, IEnumerable<char> number, int max_group_len, bool unitsBeforeTens)
        {
            var filtered = number.Where( x => char.IsAsciiDigit( x ) ).Reverse();
            List<string> by_groups = [];

            while ( filtered.Any() )
            {
                by_groups.Add( new string( filtered.Take( max_group_len ).Reverse().ToArray() ) );
                filtered = filtered.Skip( max_group_len );
            }
            by_groups.Reverse();

            foreach ( var group in by_groups )
            {
                // leading zeros of a group are read digit by digit, the rest as a number
                ByDigits( promptset, group.TakeWhile( x => x == '0' ) );
                // A group "05" gives NUM_0 from its leading zero and then NUM_5. An all-zero group
                // "00" gives two NUM_0 prompts and nothing from this call.
                AsDecimal( promptset, group.SkipWhile( x => x == '0' ), unitsBeforeTens, skip_if_zero:true );
            }

        }

        /// <summary>
        /// Any non-digit character separates runs, so "555-0102" is read as "555" and "0102"
        /// independently, never joined into one number.
        /// </summary>
        private void ByGroups(List<string> promptset, int max_group_len, string number, bool unitsBeforeTens)
        { 
            // split by non-numbers first
            string[] digits_only = new string(number.Select(x => char.IsAsciiDigit( x ) ? x : ' ').ToArray())
                .Split( ' ', StringSplitOptions.RemoveEmptyEntries );
            
            foreach ( var group in digits_only )
                SayGroup( promptset, group, max_group_len, unitsBeforeTens );
        }
        
        /// <summary>
        /// Retrieves the list of prompts for reading a number
        /// </summary>
        /// <param name="number">Any character sequence that will be filtered to 0-9</param>
        /// <param name="unitsBeforeTens">
        /// true  => units are read before tens [23] == '[3][AND][20]'
        /// false => tens are read before units [23] == '[20+][3]'
        /// </param>
        /// <param name="maxgroup">
        /// Maximum number of digits in one group.
        /// 0        => no groups - the number is read as a whole with millions, thousands, hundreds and tens
        /// x(x>0)   => digit runs are split from the right into groups of at most x digits and read group by group
        /// </param>
        private List<string> SayNumber(string number, bool unitsBeforeTens, int maxgroup = 0)
        {
            List<string> promptset = [];

            // Any non-zero maxgroup selects grouped reading. PlayPrompt passes 2 for entries
            // starting with two hash signs and 0 otherwise.
            if ( maxgroup != 0 )
            {
                ByGroups( promptset, maxgroup, number, unitsBeforeTens );
            }
            else
                AsDecimal( promptset, number, unitsBeforeTens );
            return promptset;
        }

        /// <summary>
        /// Returns a path combined from Sets, the set's folder and the prompt's file name when the
        /// ID is known to the set. It returns null when the set is null or lacks the ID, so callers
        /// keep the original text as a literal path.
        /// </summary>
        private string buildPromptFilePath(PromptSet promptset, string id)
        {
            if ( promptset?.GetPromptByID( id )?.Filename is string filename )
                return Path.Combine( "Sets", promptset.Folder, filename );
            return null;
        }
        /// <summary>
        /// finished receives true only when CurrentPrompt sees this request's prompt ID. It
        /// receives false when a newer request replaces this one or when sending fails. An empty
        /// files array only stops playback and never calls finished.
        /// </summary>
        public void PlayPrompt(string promptset, string[] files, PlayPromptOptions dtmfoptions, Action<bool> finished)
        {
            try
            {
                lock (this )
                {
                    // playing of the new prompt replaces playing of the previous one
                    // we have to interrupt it and call completion handler to avoid "leaked" operation on hold
                    if ( lastprompt != default)
                    {
                        var currentfinished = lastfinished;
                        lastfinished = null;
                        lastprompt = default;
                        currentfinished?.Invoke( false );
                    }

                    var currentrequest = new Dictionary<string, string>
                    {
                        ["sip_dialog_id"] = qdialogue.GetName(),
                        ["method"] = "play_prompt"
                    };

                    // The options are kept for later use: DtmfString checks InterruptOnDTMF and
                    // CurrentPrompt checks EnableDTMFOnEnd. Disable blocks DTMF delivery until a
                    // later change.
                    lastPlayPromptOptions = dtmfoptions;
                    IgnoreDTMF = lastPlayPromptOptions.HasFlag(PlayPromptOptions.Disable);

                    if ( lastPlayPromptOptions.HasFlag( PlayPromptOptions.FlushDTMF ) )
                        currentrequest[ "reset_dtmf" ] = "1";

                    var defaultpromptset = ps.GetParameterValue("ACPRMSET");

                    // Prompt sets are tried in order: the folder named by the caller, then the
                    // system default parameter, then a fixed folder ID. defpromptset can still be
                    // null, in which case every entry is used as a literal path.
                    var defpromptset = ps.GetPromptSets().ExtractFirstOrDefault(x => x.Folder == promptset)
                                        ?? ps.GetPromptSets().ExtractFirstOrDefault(x => x.Folder == defaultpromptset) // get a prompt set or default one
                                        ?? ps.GetPromptSets().ExtractFirstOrDefault(x => x.Folder == "8210986B-9412-497f-AD77-3A554F4A9BDB") // else fallback to administrator "prompts"
                                        ;

                    int counter = 0;
                    // Blank entries are dropped. Every other entry becomes one path, either a
                    // prompt ID resolved through the set or the text itself, except number
                    // entries, which expand to several paths. The keys file000, file001 and so on
                    // keep the paths in order within the request.
                    var currentfiles = files?.Where(x=>!string.IsNullOrWhiteSpace(x?.Trim()))
                                            .SelectMany(x =>
                                            {
                                                // we first check if this is a promptID and if it is then translate it to a path
                                                var item = buildPromptFilePath(defpromptset, x) ?? x;

                                                if (x.StartsWith('#'))
                                                {
                                                    // the value represents a NUMBER and it should be spelled as such
                                                    var number = x.TrimStart('#');
                                                    // One hash reads the rest as a whole number; two
                                                    // hashes read it in pairs. So "#25" gives the
                                                    // prompts for twenty-five, and "##2505" gives those
                                                    // for 25 followed by NUM_0, NUM_5. The set's
                                                    // alternate pronunciation flag selects the german
                                                    // order.
                                                    var digits = SayNumber(number, defpromptset?.UseAlternateNumberPronunciation ?? false, x.StartsWith("##", StringComparison.Ordinal) ? 2 : 0);
                                                    
                                                    // Number words that the set does not know are passed
                                                    // through as their NUM_ IDs.
                                                    return digits.Select(x => buildPromptFilePath(defpromptset, x) ?? x);
                                                }

                                                return new[] { item };
                                            }).ToDictionary(x => "file" + (counter++).ToString("D03"), x => x);

                    if ( currentfiles.Count > 0 )
                    {
                        logger.LogTrace("{Files}", string.Join("\n", currentfiles.Values));
                        try
                        {
                            // The ID comes from a counter incremented through Interlocked, so
                            // concurrent requests never share an ID. It is sent as prompt_id and
                            // later matched in CurrentPrompt.
                            lastprompt = Interlocked.Increment( ref CurrentPromptID );
                            lastfinished = finished;
                            currentrequest["prompt_id"] = lastprompt.ToString();

                            foreach ( var item in currentfiles )
                            {
                                currentrequest.Add( item.Key, item.Value );
                            }

                            // If sending throws, the false result is delivered from a separate
                            // task rather than on this thread while the lock is held.
                            ps.ServiceCall( Connection.DN.Number, currentrequest );
                        }
                        catch
                        {
                            // delay to emulate passing to another thread
                            lastprompt = default;
                            lastfinished = null;
                            new Task(() => { finished.Invoke( false ); } ).Start();
                        }
                    }
                    else
                    {
                        // When nothing playable was given, any running prompt is stopped. A
                        // non-empty array whose entries were all blank still gets finished(false)
                        // asynchronously. An empty array, as used by DtmfString, gets no callback.
                        StopCurrentPrompt();
                        if (files.Length is not 0 && finished is not null)
                        {
                            new Task(() => { finished.Invoke( false ); } ).Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to play requested prompts");
            }
        }
    }
}
