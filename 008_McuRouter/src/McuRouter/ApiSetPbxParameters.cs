/*
 * Builds the registration POST to the router's setpbxparameters endpoint. It sends the phone
 * system's port, version, FQDN, facility id and zone, together with the reset flag and the
 * on-board MCU settings.
 */
using MyPhone.Notifications;
using System;
using System.Net.Http;
using System.Text;

namespace McuRouter;

public class ApiSetPbxParameters : ApiCommand
{
    public bool Reset { get; private set; }
    public int OnBoardMcu { get; private set; }

    public string ActiveOnBoardMcus { get; private set; }

	/// <summary>
	/// The router URL is fixed at construction from the current FQDN; ApiHandler compares that host
	/// with the configuration when the reply arrives. The command allows up to 10 attempts with a
	/// delay of 60.
	/// </summary>
	public ApiSetPbxParameters(bool reset, string activeOnBoardMcus="")
    {
        RequestMethod = HttpMethod.Post;
        Command = ApiCommandType.SetPbxParameters;
        Attempts = 10;
        Delay = 60;
        Url = new Uri("https://" + Config.McuRouterFqdn + "/manager/setpbxparameters");
        Reset = reset;
		ActiveOnBoardMcus = activeOnBoardMcus;
		OnBoardMcu = Config.McuOnBoardConfiguration == 1 ? 1 : 0;
    }

    public override HttpContent GetContent()
    {
        var content = new MultipartFormDataContent{
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Portal.PbxPort.ToString())), "port" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxVersion)), "version" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Portal.PbxFqdn)), "fqdn" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.PbxFacilityId)), "facilityid" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.WebMeetingZone)), "zone" },
                     { new ByteArrayContent(Encoding.UTF8.GetBytes((Reset ? 1 : 0).ToString())), "reset" },
					 { new ByteArrayContent(Encoding.UTF8.GetBytes((OnBoardMcu).ToString())), "onboardmcu" },
					 { new ByteArrayContent(Encoding.UTF8.GetBytes(Config.McuOnBoardPsk)), "onboardmcupsk" }
				};
		// Null leaves the field out, while the constructor's default of "" sends it empty.
		if(ActiveOnBoardMcus!=null)
        {
			content.Add(new ByteArrayContent(Encoding.UTF8.GetBytes(ActiveOnBoardMcus)), "activeonboardmcus");
		}

		return content;
    }
}
