// Stand-in for the configuration object model: an announcement (a prompt played on a schedule).
namespace SOLLAVEX.Configuration;

public class Announcement : OMObject
{
}
