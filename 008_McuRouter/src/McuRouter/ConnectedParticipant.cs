/*
 * Holds a snapshot of a meeting participant taken when they connect, and converts it to and from
 * JSON, storing the join time as a MySQL-style string through CMUtils. The constructor copies
 * fields from a Participant, and FromJsonConvertibleAsync rebuilds the same fields from the JSON
 * that ToJsonConvertibleAsync writes; ConnectedParticipantsList keeps these records in a
 * StoredLockedList.
 */
using Newtonsoft.Json.Linq;

namespace McuRouter
{
    public class ConnectedParticipant : IJsonConvertible
    {
        public string Email { get; private set; }

        public string Name { get; private set; }

        public string Key { get; private set; }

        public bool Organizer { get; private set; }

        public bool Moderator { get; private set; }

        public DateTime JoinDateTime { get; private set; }

        public string UserAgent { get; private set; }

        /// <summary>
        /// Lets an empty record be created and then filled by FromJsonConvertibleAsync.
        /// </summary>
        public ConnectedParticipant() { }

        public ConnectedParticipant(Participant part, DateTime joinDateTime)
        {
            Email = part.Email;
            Name = part.Name;
            Key = part.Key;
            Organizer = part.IsOrganizer;
            Moderator = part.IsModerator;
            JoinDateTime = joinDateTime;
            UserAgent = part.Useragent;
        }

        public Task<JObject> ToJsonConvertibleAsync()
        {
            JObject jo = new JObject();

            jo.Add("email", Email);
            jo.Add("name", Name);
            jo.Add("key", Key);
            jo.Add("organizer", Organizer);
            jo.Add("moderator", Moderator);
            jo.Add("useragent", UserAgent);
            jo.Add("joindatetime", CMUtils.DateTimeToMySql(JoinDateTime));

            return Task.FromResult(jo);
        }

        public async Task FromJsonConvertibleAsync(JObject jo)
        {
            Email = (string)jo["email"];
            Name = (string)jo["name"];
            Key = (string)jo["key"];
            // Missing string fields become null, but a missing organizer or moderator makes the
            // bool cast throw.
            Organizer = (bool)jo["organizer"];
            Moderator = (bool)jo["moderator"];
            UserAgent = (string)jo["useragent"];
            JoinDateTime = CMUtils.MySqlToDateTime((string)jo["joindatetime"]);

            await Task.CompletedTask;
        }
    }

    public class ConnectedParticipantsList : StoredLockedList<ConnectedParticipant>
    {
        public ConnectedParticipantsList() : base("") { }
    }
}
