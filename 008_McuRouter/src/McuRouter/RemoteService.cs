/*
 * Represents one remote server or browser connection. Init loads its address, geolocation, zone
 * and secret from a JObject. Start runs MainLoopAsync on the thread pool; that loop creates a
 * RemoteServiceSession, runs it until it ends and then disposes it. Outgoing messages go through
 * TrySendAsync to that session. Stop sends a null message, cancels ItemTokenSource and waits for
 * the loop. The virtual OnConnecting, OnConnected, OnDisconnected and OnReceivedCommand hooks do
 * nothing and can be overridden. Init must run before Start or Stop, because only Init creates
 * ItemTokenSource and the URL.
 */
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json.Linq;

namespace McuRouter
{
	// Generic class to communicate with a browser or an MCU instance
	// Manages the ClientWebSocket, responsible of the continous receive loop
	public class RemoteService : IJsonConvertible, IRemoteService, IDisposable
	{
		private static readonly NLog.Logger MyLog = NLog.LogManager.GetCurrentClassLogger();

		public const string SERVICE_STOPPED_GRACEFULLY = "Service Channel Stopped";

		public string QuerySelectAll { get; private set; }
		
		public string Host { get; private set;  }
		
		public string Ip {  get; private set; }
		
		public int Port { get; private set; }

		/// <summary>
		/// Connect URL used to establish connection to MCU, need to send the complete URL
		/// to "ClientWebSocket.ConnectAsync"
		/// </summary>
		public string Url { get; private set; }

		public bool Enabled { get; private set; }

		public bool ManualGeo {  get; internal set; }

		public string Country { get; internal set; }

		public string CountryName { get; internal set; }

		public string CityName { get; internal set; }

		public double? Latitude { get; internal set; }

		public double? Longitude { get; internal set; }

		public string Version { get; private set; }

		/// <summary>
		/// This variable could RunnerTask could be assigned to Task.CompletedTask if something wrong on the MCU
		/// And the "MainLoop" is not running, When running shold be diffenet from null indicating MCU is running
		/// </summary>
		public Task RunnerTask { get; private set; }

		public DateTime LastEvent { get; internal set; }

		/// <summary>
		/// Init sets Connected when a session is passed in and Disconnected otherwise. The public
		/// setter lets other code change it afterwards.
		/// </summary>
		public RemoteServiceStatus Status { get; set; }

		public IRemoteServiceManager RemoteServiceManager { get; private set; }

		/// <summary>
		///  Use to cancel loop runner
		/// </summary>
		public CancellationTokenSource ItemTokenSource { get; private set; }

		public bool WaitForFirstCommand { get; set; }

		public bool Cloud { get; private set; }

		public string Zone { get; private set; }

		public string Secret { get; protected set; }

		/// <summary>
		/// Set either by Init, when a session is passed in, or by MainLoopAsync while the loop
		/// runs. Stop clears it, and so does the end of the loop; TrySendAsync throws while it is
		/// null.
		/// </summary>
		private RemoteServiceSession RemoteServiceSession = null;


		/// <summary>
		/// Empty construction, later "Init" should be called
		/// </summary>
		public RemoteService()
		{

		}

		/// <summary>
		/// Call all the complete constructor
		/// </summary>
		/// <param name="jo"></param>
		/// <param name="remoteServiceManager"></param>
		public RemoteService(JObject jo, IRemoteServiceManager remoteServiceManager, RemoteServiceSession remoteServiceSession = null)
		{
			Init(jo, remoteServiceManager, remoteServiceSession);
		}

		/// <summary>
		/// The full constructor
		/// </summary>
		/// <param name="jo"></param>
		/// <param name="remoteServiceManager"></param>
		public virtual void Init(JObject jo, IRemoteServiceManager remoteServiceManager, RemoteServiceSession remoteServiceSession = null)
		{
			this.RemoteServiceManager = remoteServiceManager;
			ItemTokenSource = new CancellationTokenSource();
			Host = (string)jo["host"];
			Ip = (string)jo["ip"];
			// An absent port becomes 0. A present value must be an integer, or the cast throws.
			Port = (jo["port"] != null) ? (int)jo["port"] : 0;			
			// An absent enabled key reads as true, while manualgeo and cloud below default to
			// false.
			Enabled = CMUtils.JsonBool(jo, "enabled", true);
			Country = CMUtils.JsonString(jo, "country");
			CountryName = CMUtils.JsonString(jo, "countryname");
			CityName = CMUtils.JsonString(jo, "cityname");
			Latitude = CMUtils.JsonDouble(jo, "latitude");
			Longitude = CMUtils.JsonDouble(jo, "longitude");
			ManualGeo = CMUtils.JsonBool(jo, "manualgeo", false);
			Zone = CMUtils.JsonString(jo, "zone");
			Secret = CMUtils.JsonString(jo, "secret");
			Cloud = CMUtils.JsonBool(jo, "cloud", false);
			Version = CMUtils.JsonString(jo, "version");
			RunnerTask = null;
			WaitForFirstCommand = true;
			LastEvent = new DateTime();
			// Url is computed last, after the other fields are set, because the manager receives
			// this whole instance.
			Url = this.RemoteServiceManager.GetUrl(this);
			// A supplied session means the connection already exists. Cloud is forced true
			// whatever the JSON said, Status starts as Connected, and TrySendAsync works without
			// calling Start.
			if (remoteServiceSession != null)
			{
				Cloud = true;
				this.RemoteServiceSession = remoteServiceSession;
				Status = RemoteServiceStatus.Connected;
				return;
			}
			Status = RemoteServiceStatus.Disconnected;
		}

		/// <summary>
		/// Start the PBX and MCUs using our PBX loop runner class
		/// </summary>
		public void Start()
		{
			MyLog.Info("RemoteService " + Host + ":" + Port + " starting...");
			// A second Start stops the running loop first, so that only one MainLoopAsync owns the
			// session field.
			if (RunnerTask != null) 
			{
				MyLog.Info("RemoteService " + Host + ":" + Port + " is connected, stopping instance...");
				Stop();
			}
			// Task.Run unwraps the async lambda, so RunnerTask completes only when MainLoopAsync
			// and its session have finished.
			RunnerTask = Task.Run(() => MainLoopAsync());
			MyLog.Info("RemoteService " + Host + ":" + Port + " started");
		}

		public void Stop()
		{
			if (RunnerTask != null || !ItemTokenSource.IsCancellationRequested)
			{
				try
				{	// This is dirty to do sync over async, but is need to ensure message is recaived before closing socket				
					// TrySendAsync throws when no session is assigned. Wait wraps that in an
					// AggregateException, which the empty catch discards so stopping continues.
					TrySendAsync(null).Wait();
				}
				catch { }				
				MyLog.Info("RemoteService " + Host + ":" + Port + " stopping...");
				ItemTokenSource.Cancel();
				// A running MainLoopAsync (WaitingForActivation) is not waited for: its OnDisconnected may
				// call back into the manager that is stopping it, under the manager's lock.
				if (RunnerTask!=null && RunnerTask.Status != TaskStatus.WaitingForActivation)
					RunnerTask.Wait();
				MyLog.Info("RemoteService " + Host + ":" + Port + " stopped");

			}
			// The session reference is dropped even when the stop branch is skipped, so
			// TrySendAsync throws until a new session is assigned.
			this.RemoteServiceSession = null;
		}

		public void UpdateGeolocation(JObject row)
		{
		}
		#region Main Loop
		
		/// <summary>
		/// Main event loop for the MCU, cointainer to the continuous receive loop and the main
		/// wait handles loop for processing items
		/// </summary>
		/// <returns></returns>
		private async Task MainLoopAsync()
		{
			var session = new RemoteServiceSession();
			RemoteServiceSession = session;
			session.Init(this);			
			await session.RunAsync();		
			// The local reference covers the case where Stop cleared the field while RunAsync was
			// awaited.
			session.Dispose();
			if (RemoteServiceSession == session)
				RemoteServiceSession = null;
		}

		#endregion Main Loop


		public virtual JObject ToJson()
		{
			JObject jo = new JObject();

			// Keys mirror those read by Init and FromJsonConvertibleAsync. A null latitude or
			// longitude is written as a JSON null.
			jo.Add("host", Host);
			jo.Add("ip", Ip);
			jo.Add("port", Port);
			jo.Add("enabled", Enabled);
			jo.Add("country", Country);
			jo.Add("countryname", CountryName);
			jo.Add("cityname", CityName);
			jo.Add("latitude", Latitude);
			jo.Add("longitude", Longitude);			
			jo.Add("manualgeo", ManualGeo);
			jo.Add("zone", Zone);
			jo.Add("secret", Secret);
			jo.Add("version", Version);
			jo.Add("cloud", Cloud);

			return jo;
		}

		public override string ToString()
		{
			return ToJson().ToString();
		}

		public Task<JObject> ToJsonConvertibleAsync()
		{
			return Task.FromResult(ToJson());
		}

		public string ToLogString()
		{
			return Host + " " + Status.ToString();
		}

		public Task FromJsonConvertibleAsync(JObject jo) 
		{
			// Unlike Init, this creates no ItemTokenSource, computes no Url and sets no manager.
			// The cloud key must be present as a boolean, or the cast throws.
			Host = (string)jo["host"];
			Ip = (string)jo["ip"];			
			Port = (jo["port"]!=null) ? (int)jo["port"] : 0;			
			Country = (string)jo["country"];
			CountryName = (string)jo["countryname"];
			CityName = (string)jo["cityname"];
			Latitude = (double?)jo["latitude"];
			Longitude = (double?)jo["longitude"];
			Zone = (string)jo["zone"];			
			Version = (string)jo["version"];
			Cloud = (bool)jo["cloud"];
			Secret = (string)jo["secret"];
			// An absent enabled or manualgeo key reads as true here. For manualgeo this differs
			// from Init, where the default is false.
			Enabled = jo.Property("enabled")==null || (bool)jo["enabled"];
			ManualGeo = jo.Property("manualgeo")==null || (bool)jo["manualgeo"];
			return Task.CompletedTask;
		}

		/// <summary>
		///  Call to TrySendAsync of the remote service session, this function is a bit odd
		///  it kind a bypass a static object (the remoteservice manager), since we need to know
		///  which close to send the json object to
		/// </summary>
		/// <param name="jo"></param>
		/// <returns></returns>
		/// <exception cref="Exception"></exception>
		public async Task TrySendAsync(JObject jo)
		{
			// A session is present only from Init with a session, or from the start of
			// MainLoopAsync, until Stop or the end of the loop clears it. At any other time this
			// throws a plain Exception.
			if (RemoteServiceSession != null)
				await RemoteServiceSession.TrySendAsync(jo);
			else
				throw new Exception("RemoteService TrySendAsync failed: " + Host + " RemoteServiceSession not assigned");
		}

		public void SetVersion(string v)
		{
			Version = v;
		}

		/// <summary>
		/// Check if RemoteServiceManager need to update a RemoteService
		/// </summary>
		/// <param name="t"></param>
		/// <returns></returns>
		public virtual bool IsDifferent(IRemoteService t)
		{		
			// Returns false only when all twelve listed fields match. Version and Cloud are not
			// compared, so a change in them alone is not reported. Nullable coordinates compare as
			// equal when both are null.
			if (t.Host == Host 
				&& t.Ip == Ip 
				&& t.Port == Port 
				&& t.Enabled == Enabled
				&& t.Country == Country
				&& t.CountryName == CountryName
				&& t.Secret == Secret
				&& t.CityName == CityName
				&& t.Latitude == Latitude
				&& t.Longitude == Longitude
				&& t.ManualGeo == ManualGeo
				&& t.Zone == Zone)
				return false;
			return true;
		}

		public virtual async Task OnConnecting()
		{			
			await Task.CompletedTask;
		}

		public virtual async Task OnConnected()
		{			
			await Task.CompletedTask;
		}


		public virtual async Task<bool> OnDisconnected(string closeStatusMessage)
		{			
			return await Task.FromResult(true);
		}

		public virtual async Task OnReceivedCommand(JObject jo)
		{			
			await Task.CompletedTask;
		}

		public void Dispose()
		{
		}

		public virtual void UpdatePropertiesFrom(IRemoteService item)
		{
			// Copies the fields that IsDifferent compares, except Host. Version, Cloud and Url
			// keep their current values.
			Port = item.Port;
			Enabled = item.Enabled;
			Ip = item.Ip;
			Country = item.Country;
			CountryName = item.CountryName;
			CityName = item.CityName;
			Latitude = item.Latitude;
			Longitude = item.Longitude;
			ManualGeo = item.ManualGeo;
			Zone = item.Zone;
			Secret = item.Secret;
		}
	}
}
