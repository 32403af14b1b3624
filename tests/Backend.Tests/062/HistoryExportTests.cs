using System.Net;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area G: the chat history export, refused while no chat log is kept, and for a client time zone it does not know.</summary>
[Collection(XapiCollection.Name)]
public class HistoryExportTests
{
    [Fact]
    public async Task The_chat_history_export_is_refused_while_no_chat_log_is_kept()
    {
        var before = XapiHost.Ps.GetParameterValue(ParameterDefinitions.EnableChatLogs.Name);
        XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, "0");
        try
        {
            using var client = XapiHost.Client();
            var response = await client.GetAsync("/xapi/v1/ChatHistoryView/Pbx.DownloadChatHistory(clientTimeZone='UTC')");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
        finally
        {
            XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, before ?? "0");
        }
    }

    [Fact]
    public async Task The_chat_history_export_refuses_an_unknown_client_time_zone()
    {
        var before = XapiHost.Ps.GetParameterValue(ParameterDefinitions.EnableChatLogs.Name);
        XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, "1");
        // In multi-company mode the reports policy asks no Paid, which the unlicensed system never has.
        XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "1");
        try
        {
            using var client = XapiHost.Client();
            var refused = await client.GetAsync("/xapi/v1/ChatHistoryView/Pbx.DownloadChatHistory(clientTimeZone='Nowhere')");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        }
        finally
        {
            XapiHost.Ps.SetParameter("MULTICOMPANYMODE", "0");
            XapiHost.Ps.SetParameter(ParameterDefinitions.EnableChatLogs.Name, before ?? "0");
        }
    }
}
