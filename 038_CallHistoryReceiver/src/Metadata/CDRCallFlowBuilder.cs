/*
 * Builds one call's history from its finished segment records. Build first walks the answered
 * segments in segment order and works out durations, billing and recording links. Along the way it
 * caches each billed party's rate in billingCodeRates, so later segments of the same party reuse
 * that rate. It then copies call-level times from the first and last segments, derives party
 * segment ranges from pickup segments, and rewrites segment sources and destinations inside those
 * ranges. Segments are changed in place, and the non-deleted, non-pickup ones are returned ordered
 * by SegmentId and SubIndex. FindBilling and MatchStrings do longest-prefix rate lookup, and the
 * JSON helpers dump inputs and outputs to numbered files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autofac;
using GenericUtilsNet;
using Newtonsoft.Json;
using _BRIVOLIA.CallHistory;
using _Logger;

namespace CallHistoryReceiver.Metadata;

public class CDRCallFlowBuilder
{
	/// <summary>
	/// Only answers by these endpoint types set IsAnswered on a segment; Queue, RingGroup and
	/// Pickup answers leave it untouched.
	/// </summary>
	private readonly List<EndpointType> _callAnsweredEndPointList = new List<EndpointType>(new EndpointType[6]
	{
		EndpointType.Office,
		EndpointType.Parking,
		EndpointType.FollowMe,
		EndpointType.VoiceMail,
		EndpointType.IVR,
		EndpointType.ExternalLine
	});

	/// <summary>
	/// Returns the length of the common leading run of the two strings, e.g. "0044" and "0049" give
	/// 3, and "00" and "0044" give 2.
	/// </summary>
	private static int MatchStrings(string s1, string s2)
	{
		int shorterLength = ((s1.Length < s2.Length) ? s1.Length : s2.Length);
		for (int i = 0; i < shorterLength; i++)
		{
			if (s1[i] != s2[i])
			{
				return i;
			}
		}
		return shorterLength;
	}

	/// <summary>
	/// A rate qualifies only when its whole prefix matches the start of dialed, and it replaces the
	/// best so far only when strictly longer, so ties keep the earlier entry. For dialed "004420"
	/// with prefixes "00" and "0044", the matches are 2 and 4, so "0044" wins. When nothing
	/// qualifies, or billing is empty, billingDefault is returned.
	/// </summary>
	public static BillingInfo? FindBilling(string dialed, BillingInfo? billingDefault, List<BillingInfo> billing)
	{
		int longestMatch = 0;
		BillingInfo? result = billingDefault;
		foreach (BillingInfo item in billing)
		{
			int matchLength = MatchStrings(dialed, item.Prefix);
			if (matchLength >= item.Prefix.Length && longestMatch < matchLength)
			{
				longestMatch = matchLength;
				result = item;
			}
		}
		return result;
	}

	/// <summary>
	/// Never overwrites: the name gets _1, _2 and so on, always built from the original stem, so
	/// call.json becomes call_1.json, then call_2.json, never call_1_2.json.
	/// </summary>
	private static void SaveJsonFileForTest(string filePath, string fileJsonContent)
	{
		FileInfo fileInfo = new FileInfo(filePath);
		fileInfo.Directory?.Create();
		int copyNumber = 0;
		while (fileInfo.Exists)
		{
			copyNumber++;
			fileInfo = new FileInfo(Path.Combine(fileInfo.Directory.FullName, Path.GetFileNameWithoutExtension(filePath) + "_" + copyNumber.ToString(CultureInfo.InvariantCulture) + ".json"));
		}
		File.WriteAllText(fileInfo.FullName, fileJsonContent);
	}

	private static void SaveInputDataForTest(Call call, List<CDR> cdrListFinished, List<CallHistoryReceiver.Recording> recListFinished, List<CallHistoryReceiver.Recording> unboundRecListFinished, List<PartyChanged> partyChangedListFinished, List<AttendedTransfer> attendedTransferListFinished, List<Pickup> pickupListFinished, string billingCode, BillingInfo? billingDefault, List<BillingInfo> billing)
	{
		string filePath = "/CDRCallFlowBuilder.Tests/Input/";
		SaveJsonFileForTest(filePath + "call.json", JsonConvert.SerializeObject(call));
		SaveJsonFileForTest(filePath + "cdrListFinished.json", JsonConvert.SerializeObject(cdrListFinished));
		SaveJsonFileForTest(filePath + "recListFinished.json", JsonConvert.SerializeObject(recListFinished));
		SaveJsonFileForTest(filePath + "unboundRecListFinished.json", JsonConvert.SerializeObject(unboundRecListFinished));
		SaveJsonFileForTest(filePath + "attendedTransferListFinished.json", JsonConvert.SerializeObject(attendedTransferListFinished));
		SaveJsonFileForTest(filePath + "billingCode.json", JsonConvert.SerializeObject(billingCode));
		SaveJsonFileForTest(filePath + "billingDefault.json", JsonConvert.SerializeObject(billingDefault));
		SaveJsonFileForTest(filePath + "billing.json", JsonConvert.SerializeObject(billing));
	}

	private static void SaveOutputBenchmarkDataForTest(Call call, List<CDR> cdrItemsAll, List<CDR> missedCDRs, List<CallHistoryReceiver.Recording> recListFinished, List<CallHistoryReceiver.Recording> unboundRecListFinished)
	{
		string filePath = "/CDRCallFlowBuilder.Tests/Output/Benchmark/";
		SaveJsonFileForTest(filePath + "call.json", JsonConvert.SerializeObject(call));
		// Uses the same filter and ordering as Build's returned list, so the benchmark matches the
		// returned segments.
		SaveJsonFileForTest(filePath + "cdrList.json", JsonConvert.SerializeObject(cdrItemsAll?.Where((CDR l) => !l.IsDeleted).OrderBy((CDR l) => l.SegmentId).ThenBy((CDR l) => l.SubIndex).ToList()));
		SaveJsonFileForTest(filePath + "missedCdrList.json", JsonConvert.SerializeObject(missedCDRs));
		SaveJsonFileForTest(filePath + "recListFinished.json", JsonConvert.SerializeObject(recListFinished));
		SaveJsonFileForTest(filePath + "unboundRecListFinished.json", JsonConvert.SerializeObject(unboundRecListFinished));
	}

	/// <summary>
	/// Mutates call and the segment records in place. It returns the updated call, the ordered
	/// segment list, missedCDRs, and the two recording lists as passed in.
	/// </summary>
	public (Call, List<CDR>, List<CDR>, List<CallHistoryReceiver.Recording>, List<CallHistoryReceiver.Recording>) Build(Call call, List<CDR> cdrListFinished, List<CallHistoryReceiver.Recording> recListFinished, List<CallHistoryReceiver.Recording> unboundRecListFinished, List<PartyChanged> partyChangedListFinished, List<AttendedTransfer> attendedTransferListFinished, List<Pickup> pickupListFinished, string billingCode, BillingInfo? billingDefault, List<BillingInfo> billing)
	{
		List<CDR> missedCDRs = new List<CDR>();
		// Per-party rate cache, keyed by party id and filled only by the fresh prefix lookup
		// below. Because entries come from earlier segments, processing order decides which
		// segments inherit a rate.
		List<(string Id, string BillingCode, string BillingRateName, string BillingGroup, double BillingRate)> billingCodeRates = new List<(string, string, string, string, double)>();
		// Ordering by SegmentId and then start time ensures a party's rate is cached before later
		// segments of that party look it up.
		foreach (CDR cdr in from l in cdrListFinished
			where l.AnsweredDateTime.HasValue
			orderby l.SegmentId, l.StartedDateTime
			select l)
		{
			if (cdr.AnsweredDateTime.HasValue)
			{
				if (cdr.DestDNType.HasValue && _callAnsweredEndPointList.Any((EndpointType item) => item == cdr.DestDNType))
				{
					cdr.IsAnswered = true;
				}
				if (cdr.StartedDateTime.HasValue)
				{
					cdr.RingDuration = cdr.AnsweredDateTime - cdr.StartedDateTime;
				}
				if (cdr.TerminatedDateTime.HasValue)
				{
					// A queue's answer time starts waiting, not talking: answered at 10:00:05 and
					// terminated at 10:01:05 gives 60 s of queue wait and no talk time.
					if (cdr.DestDNType == EndpointType.Queue)
					{
						cdr.QueueWaitDuration = cdr.TerminatedDateTime - cdr.AnsweredDateTime;
					}
					else
					{
						cdr.TalkDuration = cdr.TerminatedDateTime - cdr.AnsweredDateTime;
					}
				}
			}
			else if (cdr.TerminatedDateTime.HasValue && cdr.StartedDateTime.HasValue)
			{
				cdr.RingDuration = cdr.TerminatedDateTime - cdr.StartedDateTime;
			}
			// Segments with neither a destination DN nor a type are marked as the call's end.
			if (cdr.DestDN == null && !cdr.DestDNType.HasValue)
			{
				cdr.DestDNType = EndpointType.EndCall;
				cdr.DestDN = "EndCall";
			}
			if (cdr.StartedDateTime.HasValue)
			{
				(string, string, string, string, double) sourceRate = billingCodeRates.FirstOrDefault(((string Id, string BillingCode, string BillingRateName, string BillingGroup, double BillingRate) l) => l.Id == cdr.SourcePartyId);
				if (!string.IsNullOrEmpty(sourceRate.Item1))
				{
					cdr.SourceBillingCode = sourceRate.Item2;
					cdr.SourceBillingRateName = sourceRate.Item3;
					cdr.SourceBillingRate = sourceRate.Item5;
					cdr.SourceBillingGroup = sourceRate.Item4;
					if (cdr.TerminatedDateTime.HasValue)
					{
						// Source cost covers the whole span from start to termination, at a
						// per-minute rate: 90 s at rate 0.2 costs 1.5 × 0.2 = 0.3. Abs keeps a
						// reversed span positive.
						TimeSpan timeSpan = cdr.TerminatedDateTime.Value - cdr.StartedDateTime.Value;
						cdr.SourceBillingCost = Math.Abs(timeSpan.TotalSeconds / 60.0 * sourceRate.Item5);
						cdr.SourceBillingDuration = timeSpan;
					}
				}
			}
			bool destBillingFound = false;
			// The cached destination rate is only consulted for segments that carry a billing code
			// from the dial string.
			if ((cdr.BillingCodeFromDial ?? "") != "" && cdr.StartedDateTime.HasValue)
			{
				(string, string, string, string, double) destRate = billingCodeRates.FirstOrDefault(((string Id, string BillingCode, string BillingRateName, string BillingGroup, double BillingRate) l) => l.Id == cdr.DestPartyId);
				if (!string.IsNullOrEmpty(destRate.Item1))
				{
					cdr.DestBillingCode = destRate.Item2;
					cdr.DestBillingRateName = destRate.Item3;
					cdr.DestBillingRate = destRate.Item5;
					cdr.DestBillingGroup = destRate.Item4;
					if (cdr.TerminatedDateTime.HasValue)
					{
						TimeSpan timeSpan2 = cdr.TerminatedDateTime.Value - cdr.AnsweredDateTime.Value;
						cdr.DestBillingCost = Math.Abs(timeSpan2.TotalSeconds / 60.0 * destRate.Item5);
						cdr.DestBillingDuration = timeSpan2;
					}
					destBillingFound = true;
				}
			}
			if (!destBillingFound)
			{
				cdr.DestBillingGroup = cdr.BillingCodeFromDial;
				// A fresh lookup runs only for answered and terminated Office destinations with a
				// number, and only when no deleted segment shares the destination party.
				if (cdr.DestDNType == EndpointType.Office && !string.IsNullOrEmpty(cdr.DestNumber) && cdr.AnsweredDateTime.HasValue && cdr.TerminatedDateTime.HasValue && (from l in cdrListFinished
					orderby l.SegmentId
					select l).FirstOrDefault((CDR l) => l.IsDeleted && l.DestPartyId == cdr.DestPartyId) == null)
				{
					string dialCode = cdr.BillingCodeFromDial ?? "";
					// The dial code is appended after "**", e.g. number "0044201" with code "77"
					// gives "0044201**77"; the prefix search then runs on this combined string.
					string dialedWithCode = cdr.DestNumber + ((dialCode != "") ? ("**" + dialCode) : "");
					string billingGroup = "";
					// Ordinal search; whatever follows the first occurrence of billingCode becomes
					// the billing group if it is non-empty.
					int codeIndex = dialedWithCode.IndexOf(billingCode, StringComparison.Ordinal);
					if (codeIndex >= 0)
					{
						billingGroup = dialedWithCode.Substring(codeIndex + billingCode.Length);
					}
					BillingInfo? billingInfo = FindBilling(dialedWithCode, billingDefault, billing);
					if (billingInfo.HasValue)
					{
						cdr.DestBillingCode = ((dialCode != "") ? dialCode : billingInfo.Value.Prefix);
						cdr.DestBillingRateName = billingInfo.Value.Name;
						cdr.DestBillingRate = billingInfo.Value.Rate;
						// Unlike source cost, destination cost covers only answered-to-terminated
						// time: 12:00:00 to 12:02:30 at rate 0.1 costs 2.5 × 0.1 = 0.25.
						TimeSpan timeSpan3 = cdr.TerminatedDateTime.Value - cdr.AnsweredDateTime.Value;
						cdr.DestBillingCost = Math.Abs(timeSpan3.TotalSeconds / 60.0 * billingInfo.Value.Rate);
						cdr.DestBillingDuration = timeSpan3;
						if (billingGroup != "")
						{
							cdr.DestBillingGroup = billingGroup;
						}
						// Dropping the entries for both parties keeps one entry per party, now
						// keyed by the destination party. Later segments in which that party is
						// the source or destination then inherit this rate.
						billingCodeRates.RemoveAll(((string Id, string BillingCode, string BillingRateName, string BillingGroup, double BillingRate) l) => l.Id == cdr.DestPartyId || l.Id == cdr.SourcePartyId);
						billingCodeRates.Add((cdr.DestPartyId, cdr.DestBillingCode, cdr.DestBillingRateName, cdr.DestBillingGroup, cdr.DestBillingRate.Value));
					}
				}
			}
			// Recordings bound by party id take precedence, and continue skips the DN-based search
			// for unbound recordings.
			if (recListFinished.Count >= 1)
			{
				CallHistoryReceiver.Recording recording = recListFinished.FirstOrDefault((CallHistoryReceiver.Recording rec) => rec.PartyId == cdr.DestPartyId || rec.PartyId == cdr.SourcePartyId);
				if (recording != null)
				{
					cdr.RecordingUrl = recording.FileName;
					continue;
				}
			}
			if (unboundRecListFinished.Count >= 1)
			{
				CallHistoryReceiver.Recording recording2 = unboundRecListFinished.FirstOrDefault((CallHistoryReceiver.Recording rec) => rec.PartyDN == cdr.SourceDN || rec.PartyDN == cdr.DestDN);
				if (recording2 != null)
				{
					cdr.RecordingUrl = recording2.FileName;
				}
			}
		}
		// Call start comes from the lowest-SegmentId answered segment, and call end from the
		// highest-SegmentId terminated one.
		CDR cDR = (from l in cdrListFinished
			orderby l.SegmentId
			select l).FirstOrDefault((CDR l) => l.AnsweredDateTime.HasValue);
		if (cDR != null)
		{
			call.StartedDateTime = cDR.StartedDateTime;
		}
		cDR = (from l in cdrListFinished
			orderby l.SegmentId descending
			select l).FirstOrDefault((CDR l) => l.TerminatedDateTime.HasValue);
		if (cDR != null)
		{
			call.EndedDateTime = cDR.TerminatedDateTime;
		}
		cDR = (from l in cdrListFinished
			orderby l.SegmentId
			select l).FirstOrDefault((CDR l) => l.IsAnswered.HasValue);
		if (cDR != null)
		{
			call.IsAnswered = cDR.IsAnswered;
		}
		// Ring and queue wait times are copied together from the same segment, so one of them may
		// be null.
		cDR = (from l in cdrListFinished
			orderby l.SegmentId
			select l).FirstOrDefault((CDR l) => l.RingDuration.HasValue || l.QueueWaitDuration.HasValue);
		if (cDR != null)
		{
			call.RingDuration = cDR.RingDuration;
			call.QueueWaitDuration = cDR.QueueWaitDuration;
		}
		if (cdrListFinished.Any((CDR l) => l.TalkDuration.HasValue))
		{
			// Talk time is summed over all segments, e.g. 30 s and 45 s give 75 s.
			call.TalkDuration = TimeSpan.FromTicks(cdrListFinished.Where((CDR l) => l.TalkDuration.HasValue).Sum((CDR l) => l.TalkDuration.Value.Ticks));
		}
		// Catches destination DNs still null, including those of segments the answered-only loop
		// skipped. The logger is resolved from the container for each segment.
		cdrListFinished.Where((CDR l) => l.DestDN == null).ForEach(delegate(CDR cdr)
		{
			Logger logger = Composition.Kernel.Resolve<Logger>();
			logger.Value = "SourceCallRoute";
			logger.Write(LogLevel.Error, "Destination DN wasn't set, cdr=" + cdr.ToString());
			cdr.DestDN = "?";
		});
		// Each entry is a party plus an inclusive segment range whose segments are later given the
		// entry's DN and type. Entries are added only while walking pickup segments, so a call
		// without pickups leaves this list empty and the rewrite pass does nothing.
		List<(string SourcePartyId, ulong? StartSegmentId, ulong? StopSegmentId, string DN, EndpointType? DNType)> sourceParties = new List<(string, ulong?, ulong?, string, EndpointType?)>();
		// Cursor describing the party range currently open; these values reach sourceParties only
		// when a later pickup from a new party adds them.
		string curPartyId = "";
		string curDestDN = "";
		ulong? curPartyStartSegmentId = 0uL;
		ulong? curPartyStopSegmentId = 0uL;
		EndpointType? curDestDNType = EndpointType.None;
		// The cursor is seeded from the first non-pickup segment.
		CDR firstCDR = (from l in cdrListFinished
			where l.DestDNType != EndpointType.Pickup
			orderby l.SegmentId
			select l).FirstOrDefault();
		if (firstCDR != null)
		{
			curPartyId = firstCDR.SourcePartyId;
			curPartyStartSegmentId = firstCDR.SegmentId;
			curPartyStopSegmentId = firstCDR.SegmentId;
			curDestDN = firstCDR.DestDN;
			curDestDNType = firstCDR.DestDNType;
		}
		(from l in cdrListFinished
			where l.DestDNType == EndpointType.Pickup
			orderby l.SegmentId
			select l).ForEach(delegate(CDR cdr)
		{
			// A party not yet listed yields the default tuple, whose null id differs from the
			// segment's, so the first pickup of each party takes the branch below.
			string knownPartyId = sourceParties.FirstOrDefault(item => item.SourcePartyId == cdr.SourcePartyId).SourcePartyId;
			if (knownPartyId != cdr.SourcePartyId)
			{
				if (curPartyId != "")
				{
					(string, ulong?, ulong?, string, EndpointType?) currentParty = (curPartyId, curPartyStartSegmentId, curPartyStopSegmentId, curDestDN, curDestDNType);
					(string, ulong?, ulong?, string, EndpointType?) stoppedParty = (curPartyId, curPartyStopSegmentId, curPartyStopSegmentId, curDestDN, curDestDNType);
					// Removes the open range in either form, so adding it again does not duplicate
					// it.
					sourceParties.RemoveAll(item => item == currentParty || item == stoppedParty);
					sourceParties.Add(currentParty);
					// Covers the gap between the open range and this pickup with the previous DN,
					// e.g. stop 3 and pickup segment 7 give 4..7.
					sourceParties.Add((curPartyId, curPartyStopSegmentId + 1, cdr.SegmentId, curDestDN, curDestDNType));
				}
				else
				{
					// With no cursor, the range runs from segment 0 up to the pickup and uses the
					// pickup's source DN.
					sourceParties.Add((cdr.SourcePartyId, 0uL, cdr.SegmentId, cdr.SourceDN, cdr.SourceDNType));
				}
				// The two segments after the pickup belong to the picked-up destination, e.g. a
				// pickup at 7 gives 8..9.
				sourceParties.Add((cdr.SourcePartyId, cdr.SegmentId + 1, cdr.SegmentId + 1 + 1, cdr.DestDN, cdr.DestDNType));
				curPartyId = cdr.SourcePartyId;
				curDestDN = cdr.DestDN;
				curDestDNType = cdr.DestDNType;
				curPartyStartSegmentId = cdr.SegmentId + 1;
				curPartyStopSegmentId = cdr.SegmentId + 1 + 1;
			}
			else
			{
				// A known party only moves the cursor: its start may jump back to an earlier
				// entry's start, but never below the current stop, and the stop grows by one.
				var lastParty = (from item in sourceParties
					where item.SourcePartyId == curPartyId
					orderby item.StopSegmentId
					select item).LastOrDefault();
				if (lastParty.SourcePartyId != null)
				{
					var previousParty = (from item in sourceParties
						where item.SourcePartyId == curPartyId && curPartyStartSegmentId > item.StartSegmentId
						orderby item.StopSegmentId
						select item).LastOrDefault();
					if (previousParty.SourcePartyId != null)
					{
						curPartyStartSegmentId = previousParty.StartSegmentId;
						if (curPartyStartSegmentId < curPartyStopSegmentId)
						{
							curPartyStartSegmentId = curPartyStopSegmentId;
						}
					}
				}
				curPartyStopSegmentId += 1;
			}
		});
		// Pickup segments are excluded here, so they are never returned.
		List<CDR> cdrItemsAll = (from l in cdrListFinished
			where l.DestDNType != EndpointType.Pickup
			orderby l.SegmentId
			select l).ToList();
		int count = cdrItemsAll.Count;
		firstCDR = cdrItemsAll.FirstOrDefault();
		if (firstCDR != null)
		{
			// A lone segment from no source type to Office that ended as an unallocated number is
			// reported with an Unknown destination.
			if (firstCDR.SourceDNType == EndpointType.None && firstCDR.DestDNType == EndpointType.Office && firstCDR.TerminatedReasonId.HasValue && firstCDR.TerminatedReasonId.Value == TerminatedReason.NOA_UnallocatedNumber && count == 1)
			{
				firstCDR.DestDNType = EndpointType.Unknown;
			}
			else
			{
				// A lone external-line segment shows the target DN as its destination.
				if (firstCDR.DestDNType == EndpointType.ExternalLine && !string.IsNullOrEmpty(firstCDR.TargetDN) && count == 1)
				{
					firstCDR.DestDN = firstCDR.TargetDN;
				}
			}
		}
		sourceParties.ForEach(delegate((string SourcePartyId, ulong? StartSegmentId, ulong? StopSegmentId, string DN, EndpointType? DNType) party)
		{
			// Range bounds are inclusive, and the segments are handled in SubIndex order.
			List<CDR> partyCDRs = (from l in cdrListFinished
				where l.SourcePartyId == party.SourcePartyId && l.SegmentId >= party.StartSegmentId && l.SegmentId <= party.StopSegmentId
				orderby l.SubIndex
				select l).ToList();
			// Counts queue rewrites within this range; after the first one, an office source is no
			// longer retyped.
			int queueCount = 0;
			partyCDRs.ForEach(delegate(CDR cdr)
			{
				// A later sub-segment whose preceding segment went to a queue or ring group takes
				// that queue or group as its source.
				if (cdr.SubIndex > 0)
				{
					CDR previousCDR = (from l in cdrListFinished
						where l.SourcePartyId == cdr.SourcePartyId && l.SubIndex < cdr.SubIndex && l.SegmentId >= party.StartSegmentId && l.SegmentId <= party.StopSegmentId
						orderby l.SubIndex descending
						select l).FirstOrDefault();
					if (previousCDR != null && (previousCDR.DestDNType == EndpointType.Queue || previousCDR.DestDNType == EndpointType.RingGroup))
					{
						cdr.SourceDN = previousCDR.DestDN;
						cdr.SourceDNType = previousCDR.DestDNType;
					}
				}
				// An office source that another party picked up takes the range's type.
				if (party.DNType.HasValue && queueCount == 0 && cdr.SourceDNType == EndpointType.Office && cdrListFinished.Any((CDR a) => a.DestDNType == EndpointType.Pickup && a.SourcePartyId != party.SourcePartyId && a.DestDN == cdr.SourceDN))
				{
					cdr.SourceDNType = party.DNType;
				}
				// Queue and ring group ranges override the destination of every segment inside
				// them.
				if (party.DN != null && party.DNType.HasValue)
				{
					switch (party.DNType.Value)
					{
					case EndpointType.Queue:
						cdr.DestDN = party.DN;
						cdr.DestDNType = party.DNType;
						queueCount++;
						break;
					case EndpointType.RingGroup:
						cdr.DestDN = party.DN;
						cdr.DestDNType = party.DNType;
						break;
					}
				}
				// An office destination that another party picked up is shown as Pickup.
				if (cdr.DestDNType == EndpointType.Office && cdrListFinished.Any((CDR a) => a.DestDNType == EndpointType.Pickup && a.SourcePartyId != party.SourcePartyId && a.DestDN == cdr.DestDN))
				{
					cdr.DestDNType = EndpointType.Pickup;
				}
			});
		});
		(from l in cdrItemsAll
			orderby l.SegmentId
			select l).ToList().ForEach(delegate(CDR cdr)
		{
			// An original leg passes its LegPartyId to the highest-SubIndex segment sharing its
			// ThirdPSCallId, which may be the segment itself.
			if (cdr.LegPartyId != null && cdr.Leg == Leg.Original)
			{
				CDR legCDR = (from a in cdrItemsAll
					where a.ThirdPSCallId == cdr.ThirdPSCallId
					orderby a.SubIndex
					select a).LastOrDefault();
				if (legCDR != null)
				{
					legCDR.LegPartyId = cdr.LegPartyId;
				}
			}
		});
		// Repeats the "?" fallback over the non-pickup list after the rewrites above.
		cdrItemsAll.Where((CDR cdr) => cdr.DestDN == null).ForEach(delegate(CDR cdr)
		{
			Logger logger = Composition.Kernel.Resolve<Logger>();
			logger.Value = "SourceCallRoute";
			logger.Write(LogLevel.Error, "Destination DN wasn't set, cdr=" + cdr.ToString());
			cdr.DestDN = "?";
		});
		List<CDR> visibleCDRs = (from l in cdrItemsAll
			where !l.IsDeleted
			orderby l.SegmentId, l.SubIndex
			select l).ToList();
		return (call, visibleCDRs, missedCDRs, recListFinished, unboundRecListFinished);
	}
}
