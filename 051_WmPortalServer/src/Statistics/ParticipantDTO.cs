namespace Wm.Statistics;

/// <summary>A meeting participant as the meeting statistics carry it.</summary>
public class ParticipantDTO
{
}
