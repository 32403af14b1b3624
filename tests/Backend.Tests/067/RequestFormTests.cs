/*
 * Sends the client service's first login step to MyPhone/MPWebService.asmx as a raw protobuf body
 * and as a SOAP envelope that carries the same bytes in base64. Wire wraps a message in the
 * generic message before serializing it, and Reply undoes this and requires a LoginInfo back. Both
 * forms must return a nonce. An envelope whose operation element has another name must get 400.
 */
using MyPhone.Notifications;
using ProtoBuf;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests.Part067;

/// <summary>The client service's request in its two forms (protobuf body, SOAP envelope) at the program's own host.</summary>
[Collection(ManagementConsoleCollection.Name)]
public class RequestFormTests
{
    /// <summary>
    /// The message is wrapped by ToGenericMessage before it is serialized, so the body is a
    /// GenericMessage, the same type Reply reads back.
    /// </summary>
    static byte[] Wire(IExtensible message)
    {
        using var ms = new MemoryStream();
        Serializer.Serialize(ms, BaseMessageProcessor.ToGenericMessage(message));
        return ms.ToArray();
    }

    /// <summary>
    /// Assert.IsType fails the test if the unwrapped reply is any other message, and returns it
    /// typed so that Nonce can be read.
    /// </summary>
    static LoginInfo Reply(byte[] bytes) =>
        Assert.IsType<LoginInfo>(BaseMessageProcessor.FromGenericMessage(Serializer.Deserialize<GenericMessage>(new MemoryStream(bytes))));

    [Fact]
    public async Task First_login_step_is_answered_with_a_nonce_in_both_forms_and_a_bad_envelope_is_refused()
    {
        var ext = ManagementConsoleHost.MakeUser("Form-pw67");
        try
        {
            using var client = ManagementConsoleHost.Client();
            // These bytes serve both forms: sent as they are, and base64-encoded inside the SOAP
            // request element.
            var login = Wire(new Login { User = ext.Number, ProtocolVersion = "3.1", ClientInfo = "Backend.Tests" });

            var binary = new ByteArrayContent(login);
            // The binary form goes as application/octet-stream, the SOAP form below as text/xml.
            binary.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var answer = await client.PostAsync("MyPhone/MPWebService.asmx", binary);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.False(string.IsNullOrEmpty(Reply(await answer.Content.ReadAsByteArrayAsync()).Nonce));

            var envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><Call xmlns=\"https://brivolia.com/webservices\"><request>"
                + Convert.ToBase64String(login) + "</request></Call></soap:Body></soap:Envelope>";
            // a new client: a new session
            using var soapClient = ManagementConsoleHost.Client();
            var soap = await soapClient.PostAsync("MyPhone/MPWebService.asmx", new StringContent(envelope, Encoding.UTF8, "text/xml"));
            var text = await soap.Content.ReadAsStringAsync();
            // The response text is the failure message, so a refused call shows what the server
            // said.
            Assert.True(soap.StatusCode == HttpStatusCode.OK, text);
            // Matches by local name whatever the namespace; Single throws if CallResult is missing
            // or appears more than once.
            var result = XDocument.Parse(text).Descendants().Single(e => e.Name.LocalName == "CallResult").Value;
            Assert.False(string.IsNullOrEmpty(Reply(Convert.FromBase64String(result)).Nonce));

            // Only the operation element's name changes and the payload stays the same, so the 400
            // is tied to that name alone.
            var wrong = envelope.Replace("<Call ", "<Other ").Replace("</Call>", "</Other>");
            Assert.Equal(HttpStatusCode.BadRequest, (await soapClient.PostAsync("MyPhone/MPWebService.asmx", new StringContent(wrong, Encoding.UTF8, "text/xml"))).StatusCode);
        }
        finally
        {
            ext.Delete();
        }
    }
}
