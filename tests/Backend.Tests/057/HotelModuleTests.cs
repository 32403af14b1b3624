/*
 * Exercises the hotel module through HotelModuleHost in three ways. The first test starts the
 * whole host with PMS settings and watches the log and a local listener. The second calls
 * IHotelService directly, and the third feeds Fidelio records into MessageHandler through
 * reflection. Each test makes its own room number with a 57 prefix and removes the extension,
 * audit rows and other leftovers in finally, so the shared phone-system database keeps no test
 * data.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using _BRIVOLIA.UserData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using SOLLAVEX.Configuration;
using syleZa;
using Xunit;

namespace Backend.Tests.Part057;

/// <summary>
/// The hotel module's host: MessageHandler behind the licence check (the licence-server stand-in
/// refuses, so the PMS link is never opened), and 039's hotel service as the PMS jobs call it.
/// </summary>
public sealed class HotelModuleTests
{
    [Fact]
    public async Task MessageHandler_starts_with_the_hotel_service_logs_the_licence_refusal_opens_no_link_and_stops()
    {
        // Port 0 lets the OS pick a free loopback port; the listener plays the PMS, and Pending()
        // later shows whether anything tried to connect.
        using var pms = new TcpListener(IPAddress.Loopback, 0);
        pms.Start();
        // The PMS parameters are written on the static root before the host is built, so they are
        // present when MessageHandler starts; finally removes them again.
        var ps = PhoneSystem.Root;
        ps.SetParameter("HOTEL_MODULE_PMS_PROTOCOL", "Fidelio");
        ps.SetParameter("HOTEL_MODULE_PMS_IP", "127.0.0.1");
        ps.SetParameter("HOTEL_MODULE_PMS_PORT", ((IPEndPoint)pms.LocalEndpoint).Port.ToString());
        try
        {
            using var host = HotelModuleHost.Build();
            var handler = Assert.Single(host.Services.GetServices<IHostedService>().OfType<MessageHandler>());
            Assert.IsType<HotelService>(host.Services.GetRequiredService<IHotelService>());

            await host.StartAsync();
            // Polls the log every 100 ms for up to 15 s; the loop also ends on timeout, and the
            // assertion below checks a different line of the same refusal.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (!File.ReadAllText(HotelModuleHost.LogFile).Contains("License verification failed") && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            Assert.Contains("Cannot load license", File.ReadAllText(HotelModuleHost.LogFile));
            // The handler must finish on its own within 5 s of the refusal, before StopAsync is
            // called.
            Assert.True(handler.Join(5000));
            Assert.False(handler.IsRunning);
            Assert.False(pms.Pending());

            // Stopping must take under 15 s, and still no connection may reach the listener.
            var watch = Stopwatch.StartNew();
            await host.StopAsync();
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
            Assert.False(pms.Pending());
        }
        finally
        {
            var root = PhoneSystem.Root;
            root.DeleteParameter("HOTEL_MODULE_PMS_PROTOCOL");
            root.DeleteParameter("HOTEL_MODULE_PMS_IP");
            root.DeleteParameter("HOTEL_MODULE_PMS_PORT");
        }
    }

    [Fact]
    public async Task Hotel_service_checks_a_room_in_and_out_and_sets_and_clears_its_wake_up()
    {
        using var host = HotelModuleHost.Build();
        var ps = host.Services.GetRequiredService<IPhoneSystem>();
        var hotel = host.Services.GetRequiredService<IHotelService>();
        // Next's upper bound is exclusive, so the suffix always has eight digits, e.g. 57 +
        // 12345678 gives the ten-digit room 5712345678.
        var number = "57" + Random.Shared.Next(10000000, 99999999);
        var ext = ps.GetTenant().CreateExtension(number);
        ext.Save();
        try
        {
            hotel.Assign(number, "Ann", "Lee", false, MessageHandler.AuditUser, "127.0.0.1");
            var guest = ps.GetDNByNumber(number) as Extension;
            Assert.Equal(("Ann", "Lee", false), (guest.FirstName, guest.LastName, guest.Internal));

            var at = new DateTime(2031, 5, 6, 7, 8, 0, DateTimeKind.Utc);
            Assert.True(hotel.SetWakeupCall(number, at, true));
            string status = null;
            // Tuple parts are evaluated left to right, so status is read after GetWakeupCall has
            // filled it through ref.
            Assert.Equal((at, "scheduled"), (hotel.GetWakeupCall(number, ref status), status));
            hotel.DeleteWakeupCall(number);
            Assert.Null(hotel.GetWakeupCall(number, ref status));

            // Clear empties both names and sets Internal back to true, the opposite of what Assign
            // stored.
            hotel.Clear(number, MessageHandler.AuditUser, "127.0.0.1");
            guest = ps.GetDNByNumber(number) as Extension;
            Assert.Equal(("", "", true), (guest.FirstName, guest.LastName, guest.Internal));
        }
        finally
        {
            // Audit rows naming the room are removed by matching %number% in object_name.
            await using (var audit = host.Services.GetRequiredService<NpgsqlDataSource>().CreateCommand("DELETE FROM audit_log WHERE object_name LIKE $1"))
            {
                audit.Parameters.AddWithValue("%" + number + "%");
                await audit.ExecuteNonQueryAsync();
            }
            // Wake-up statistics keyed by the room number are deleted too.
            foreach (var stat in ps.InitializeStatistics("S_WAKEUPCALLS").Where(s => s.Key == number))
                stat.Delete();
            ps.GetDNByNumber(number)?.Delete();
        }
    }

    [Fact]
    public async Task Check_in_record_stores_the_first_name_and_the_surname_and_no_title()
    {
        using var host = HotelModuleHost.Build();
        var ps = host.Services.GetRequiredService<IPhoneSystem>();
        var handler = host.Services.GetServices<IHostedService>().OfType<MessageHandler>().Single();
        var number = "57" + Random.Shared.Next(10000000, 99999999);
        var group = ps.GetTenant().CreateGroup("Rooms " + number, [new RoleDescription { Name = "users" }]);
        group.Save();
        var ext = ps.GetTenant().CreateExtension(number);
        ext.Groups = [group];
        ext.Save();
        // HOTELGROUPS names the group the room extension belongs to.
        ps.SetParameter("HOTELGROUPS", group.Name);
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        // The private Link field gets a client to port 1 that is not started here, since
        // MessageHandler opens its own link only after the licence check.
        typeof(MessageHandler).GetField("Link", flags).SetValue(handler, new TCPClientConn(NullLogger.Instance, new ManualResetEvent(false), "127.0.0.1", 1, new(), SuppProtocols.Fidelio));
        var parse = typeof(MessageHandler).GetMethod("InterPretFidelioMess", flags);
        try
        {
            // GF carries Ann into FirstName and GN carries Lee into LastName; the GT value Mr ends
            // up in neither.
            parse.Invoke(handler, [$"GI|RN{number}|GNLee|GFAnn|GTMr|"]);
            var guest = ps.GetDNByNumber(number) as Extension;
            Assert.Equal(("Ann", "Lee"), (guest.FirstName, guest.LastName));

            // A record without GF clears the first name to an empty string instead of keeping Ann.
            parse.Invoke(handler, [$"GI|RN{number}|GNLee|"]);
            guest = ps.GetDNByNumber(number) as Extension;
            Assert.Equal(("", "Lee"), (guest.FirstName, guest.LastName));
        }
        finally
        {
            await using (var audit = host.Services.GetRequiredService<NpgsqlDataSource>().CreateCommand("DELETE FROM audit_log WHERE object_name LIKE $1"))
            {
                audit.Parameters.AddWithValue("%" + number + "%");
                await audit.ExecuteNonQueryAsync();
            }
            ps.DeleteParameter("HOTELGROUPS");
            ps.GetDNByNumber(number)?.Delete();
            group.Delete();
        }
    }
}
