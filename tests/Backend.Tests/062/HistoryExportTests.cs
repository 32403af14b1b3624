using System.Net;
using GenericUtilsNet;
using SOLLAVEX.Configuration;
using Xunit;

namespace Backend.Tests.Part062;

/// <summary>Area G: the chat history export asks for the chat log to be kept.</summary>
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
}
