/*
 * Tests the two Convert overloads of EndpointTypeToDNTypeConverter, one taking an EndpointType and
 * one a string code, and the OnCrmContactFound event of CrmContactForCall.
 */
using _BRIVOLIA.CallHistory;
using Xunit;

namespace Backend.Tests.Part055;

public class CallHistoryTests
{
    [Fact]
    public void Convert_endpoint_kind_groups_kinds_into_dn_categories()
    {
        // Several endpoint kinds fold into one DN type each, and RoutePoint maps to None.
        Assert.Equal(DNType.RingGroup, EndpointTypeToDNTypeConverter.Convert(EndpointType.GroupH));
        Assert.Equal(DNType.RingGroup, EndpointTypeToDNTypeConverter.Convert(EndpointType.PagingGroup));
        Assert.Equal(DNType.Extension, EndpointTypeToDNTypeConverter.Convert(EndpointType.LastValid));
        Assert.Equal(DNType.ExternalLine, EndpointTypeToDNTypeConverter.Convert(EndpointType.LineSet));
        Assert.Equal(DNType.SpecialMenu, EndpointTypeToDNTypeConverter.Convert(EndpointType.VMail));
        Assert.Equal(DNType.None, EndpointTypeToDNTypeConverter.Convert(EndpointType.RoutePoint));
    }

    [Fact]
    public void Convert_code_matches_exactly_and_external_line_is_external()
    {
        // String codes match exactly. "Queue" and null give None, and "external_line" gives
        // External, not the ExternalLine the enum overload gives for LineSet.
        Assert.Equal(DNType.RingGroup, EndpointTypeToDNTypeConverter.Convert("ring_group_hunt"));
        Assert.Equal(DNType.External, EndpointTypeToDNTypeConverter.Convert("external_line"));
        Assert.Equal(DNType.None, EndpointTypeToDNTypeConverter.Convert("Queue"));
        Assert.Equal(DNType.None, EndpointTypeToDNTypeConverter.Convert((string)null));
    }

    [Fact]
    public void Crm_contact_found_reaches_subscribers_and_needs_none()
    {
        // Adding with no subscriber must not throw.
        CrmContactForCall.Add("call-0", "100", "{}");

        var seen = new List<CrmContactForCall.CallCrmContact>();
        EventHandler<CrmContactForCall.CallCrmContact> handler = (_, c) => seen.Add(c);
        // The event is static, so the handler is removed in a finally to keep it from seeing other
        // tests' adds.
        CrmContactForCall.OnCrmContactFound += handler;
        try
        {
            CrmContactForCall.Add("call-1", "+4915100", "{\"name\":\"A\"}");
        }
        finally
        {
            CrmContactForCall.OnCrmContactFound -= handler;
        }

        var c = Assert.Single(seen);
        Assert.Equal(("call-1", "+4915100", "{\"name\":\"A\"}"), (c.CallHistId, c.CallerNumber, c.CrmContact));
    }
}
