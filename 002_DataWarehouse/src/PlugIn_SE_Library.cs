using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Code.LicenseInfo;
using Code.PrematchInfo;
using DataObjects;
using log4net;
using Newtonsoft.Json;
using RestSharp;

/// <summary>
/// Summary description for PlugIn_SE_Library
/// </summary>
internal class PlugIn_SE_Library
{
	private static ILog _Logger;

	private static string working_Folder;

	#region API

	/// <summary>
	/// The API Key Variable
	/// </summary>
	public static string API_Key = string.Empty;

	/// <summary>
	/// Staging/TEST License URL
	/// </summary>
	public static string License_BaseURL = "http://license.test.statsvendor.example/api/license/";

	/// <summary>
	/// Staging/TEST Stream BaseURL
	/// </summary>
	public static string API_BaseURL_Stream = "https://stream.ci.volleyball.statsvendor.example/";

	/// <summary>
	/// Staging/TEST Stats BaseURL
	/// </summary>
	public static string API_BaseURL_Stats = "https://stats.ci.volleyball.statsvendor.example/";

	/// <summary>
	/// System Diagnostic BaseURL
	/// </summary>
	public static string API_SysDiag_BaseURL = "https://pmcapi.wh.statsvendor.example/";

	/// <summary>
	/// WebCast BaseURL
	/// </summary>
	public static string API_CheckWebCast_BaseURL = "stream.volleyball.statsvendor.example";
	/// <summary>
	/// WebCast BaseURL Test 
	/// </summary>
	public static string API_CheckWebCast_BaseURL_Test = "stream.ci.volleyball.statsvendor.example";

	/// <summary>
	/// Client to perform WebAPI Calls
	/// </summary>
	private static RestClient SEClient = new RestClient();

	#endregion API

	#region Init Functions

	/// <summary>
	/// Initializes a new instance of the <see cref="PlugIn_SE_Library"/> class.
	/// </summary>
	/// <param name="Server_Logger">The server logger.</param>
	/// <param name="Working_Folder">The working folder.</param>
	public PlugIn_SE_Library(ILog Server_Logger, string Working_Folder)
	{
		_Logger = Server_Logger;

		_Logger.Info("Init PlugIn_SE_Library Istance");

		working_Folder = Working_Folder;			
	}

	#endregion Init Functions

	#region Stream Engine WebAPI


	/// <summary>
	/// Gets the match by Key.
	/// </summary>
	/// <param name="MatchKey">The Key of the Match.</param>
	/// <param name="ErrorMSG">Any Error that might have occured.</param>
	/// <param name="RAWDATA">The Raw Data Response.</param>
	/// <returns>The Match</returns>
	public static Code.PrematchInfo.Data getMatchByKey(string MatchKey, ref string ErrorMSG, ref string RAWDATA)
	{
		// Set WebAPI Value
		SEClient.BaseUrl = new Uri(API_BaseURL_Stats);

		RAWDATA = "";

		var request = new RestRequest("stream/prematch/{streamKey}", Method.GET);

		request.AddParameter("format", "json");
		request.AddUrlSegment("streamKey", MatchKey);

		// SEClient is one shared static client; every call here resets its BaseUrl and Timeout
		// first, so two calls running at the same time can overwrite each other's settings.
		SEClient.Timeout = 30000;

		try
		{
			IRestResponse response = SEClient.Execute(request);

			_Logger.Info("Match Information from Key= " + response.Content);

			var jsonSerializerSettings = new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				MissingMemberHandling = MissingMemberHandling.Ignore,
			};
			
			string fakemtahch_filename = "c:\\temp\\ALTAVAN_fakematch.txt";

			string content = response.Content;

			// When this local file exists, its JSON is used in place of the response body, and
			// RAWDATA receives that JSON on a 200, so the returned data and RAWDATA agree.
			if (File.Exists(fakemtahch_filename))
			{
				content = getJsonStringFromFile(fakemtahch_filename);
			}
			SE_PrematchInfo prematchInfo = JsonConvert.DeserializeObject<SE_PrematchInfo>(content, jsonSerializerSettings);

			// Only codes 200 and 400 are handled. Any other meta code falls through to the final
			// return null with ErrorMSG left as the caller passed it. A null or unparsable body
			// throws and is reported through the catch.
			switch (prematchInfo.response.meta.code)
			{
				case 200:
					ErrorMSG = "";
					RAWDATA = content;
					return prematchInfo.response.data;
				case 400:
					ErrorMSG = "ERROR: Invalid Match Key.";
					return null;
			}
		}
		catch (Exception ex)
		{
			// Any failure, including a null prematchInfo or a missing response or meta object, ends here
			// with a generic message. The details are only in the log.
			_Logger.Error("DATA:" + ex.ToString() + ".");
			
			ErrorMSG = "ERROR: Error getting match data.";
			return null;

		}
		return null;
	}

	/// <summary>
	/// Read Json From file
	/// </summary>
	/// <param name="filename">File Path + File Name</param>
	/// <returns>Json String</returns>
	private static string getJsonStringFromFile(string filename)
	{
		return File.ReadAllText(filename);
	}

	#endregion Stream Engine WebAPI

	#region System Diagnostic WebAPI

	/// <summary>
	/// Check if there is an Internet Connection
	/// </summary>
	/// <param name="matchkey">Match Key ON Stream Engine</param>
	/// <returns>true/false</returns>
	public static bool CheckInternetConnection(string matchkey)
	{

		try
		{
			// Set WebAPI Value
			SEClient.BaseUrl = new Uri(API_SysDiag_BaseURL);

			SEClient.Timeout = 15000;

			var request = new RestRequest("/test/internet", Method.GET);

			request.AddParameter("format", "json");
			request.AddUrlSegment("ak", API_Key);
			request.AddUrlSegment("streamKey", matchkey);

			var response = SEClient.Execute(request);

			// Success is judged by the raw text containing the quoted string "true", not by
			// parsing JSON. A null Content throws and returns false.
			return response.Content.Contains("\"true\"");

		}
		catch (Exception ex)
		{
			_Logger.Error("CheckInternetConnection: " + ex.ToString());
			return false;
		}

	}

	/// <summary>
	/// Get Stream Engine Current Time
	/// </summary>
	/// <returns>Stream Engine Time</returns>
	public static DateTime get_SE_DateTime()
	{

		try
		{
			// Set WebAPI Value
			SEClient.BaseUrl = new Uri(API_SysDiag_BaseURL);

			SEClient.Timeout = 15000;

			var request = new RestRequest("/test/time", Method.GET);

			request.AddParameter("format", "json");
			request.AddUrlSegment("ak", API_Key);

			var response = SEClient.Execute(request);

			dynamic myjson = JsonConvert.DeserializeObject(response.Content.ToString());

			// The server time must match "MM/dd/yyyy HH:mm:ss", with slashes whatever the current
			// culture. Any parse or network failure returns DateTime.MinValue instead.
			return DateTime.ParseExact((string)myjson.check,
						"MM/dd/yyyy HH:mm:ss",
						System.Globalization.CultureInfo.InvariantCulture);
		}
		catch (Exception ex)
		{
			_Logger.Error("CheckInternetConnection: " + ex.ToString());
			return DateTime.MinValue;
		}

	}

	/// <summary>
	/// Check if the Client clock it in sync.
	/// </summary>
	/// <returns>true/false</returns>
	public static bool CheckUTC()
	{
		try
		{
			// Get SE Current TIme
			DateTime seTimeNow = get_SE_DateTime();

			// Get UTC Time
			DateTime DT_UTC = DateTime.UtcNow;

			// Get Time difference in seconds.
			double timeDifference = (seTimeNow - DT_UTC).TotalSeconds;

			// Get the Absolute (no - or +)
			timeDifference = Math.Abs(timeDifference);

			// The difference is taken against DateTime.UtcNow, so seTimeNow is treated as UTC.
			// When get_SE_DateTime fails it gives DateTime.MinValue, which fails the 90 s limit.
			_Logger.Info("Check SE Time - Time difference (sec) = " + timeDifference.ToString());

			// Return True if difference less the 90 sec
			return timeDifference < 90;

		}
		catch (Exception ex)
		{
			_Logger.Error("CheckInternetConnection: " + ex.ToString());
			return false;
		}

		
	}

	/// <summary>
	/// Get Download Speed
	/// The Server is generating 2MB dummy file.
	/// </summary>
	/// <param name="matchkey">Match Key ON Stream Engine</param>
	/// <param name="resultSpeedString">Result Message</param>
	/// <returns>true/false</returns>
	public static bool getDownloadSpeed(string matchkey, ref string resultSpeedString)
	{
		resultSpeedString = "0 Mbps";

		try
		{
			// Set WebAPI Value
			SEClient.BaseUrl = new Uri(API_SysDiag_BaseURL);
			SEClient.Timeout = 30000;

			// Create Request
			var request = new RestRequest("/test/downloadspeed", Method.GET);

			// Add Paramters
			request.AddParameter("format", "json");
			request.AddUrlSegment("ak", API_Key);
			request.AddUrlSegment("streamKey", matchkey);

			request.Timeout = 30000;

			// Get Current Seconds
			long now = DateTime.Now.Ticks;

			// Get Response
			_Logger.Info("Start Check Download Speed.");

			IRestResponse response = SEClient.Execute(request);
			if (response.ErrorException != null)
			{
				throw response.ErrorException;
			}

			// Get Elapsed Seconds, with their fraction.
			double elapsedSeconds = (DateTime.Now.Ticks - now) / 10000000.0;

			_Logger.Info("Seconds Elapsed: " + elapsedSeconds.ToString());

			// Get Size of Files (2MB)
			long size = response.Content.Length;

			// Calculate Mbps
			float Mbps = 0;

			if (elapsedSeconds > 0)
			{
				// Example: 2,097,152 chars in 0.5 s gives 4,194,304 * 8 / 1024 / 1024 = 32 Mbps.
				Mbps = (float)((size / (elapsedSeconds)) * 8) / 1024 / 1024;
			}

			_Logger.Info("Mbps: " + Mbps.ToString());

			// Return Mbps Text message.
			if (Mbps >= 1)
			{
				resultSpeedString = String.Format("{0:.##} Mbps", Mbps);
			}



			return true;

		}
		catch (Exception ex)
		{
			_Logger.Error("getDownloadSpeed: " + ex.ToString());
			return false;
		}

	}

	/// <summary>
	/// To Make sure the system can send information to the Stream Engine.
	/// </summary>
	/// <param name="matchkey">The Stream Engine Match Key</param>
	/// <param name="resultString">Result Message</param>
	/// <returns>true/false</returns>
	public static bool CheckWebCast(string matchkey, bool isTestEnvironment, int iaWebCastPort, ref string resultString)
	{
		var result = false;

		string url = isTestEnvironment ? API_CheckWebCast_BaseURL_Test : API_CheckWebCast_BaseURL;
		_Logger.Info($"Check Webcast: {url}");

		try
		{
			using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				try
				{
					// Connect and send
					socket.NoDelay = true;
					socket.SendTimeout = 5000;
					socket.ReceiveTimeout = 5000;

					// Pass the remote host and port
					socket.Connect(url, iaWebCastPort);

					byte[] buf = new byte[2048];
					// Send a request to HTTP Engine
					var sReq = $"POST /check HTTP/1.1\r\nHost: {url}:{iaWebCastPort}\r\nConnection: keep-alive\r\n\r\n";
					var iReq = Encoding.ASCII.GetBytes(sReq);
					socket.Send(iReq);

					// Flush buffer. Get result
					var recCnt = socket.Receive(buf);
					var recStr = Encoding.ASCII.GetString(buf, 0, recCnt);
				
					// The greedy pattern takes everything from the first "{" to the last "}" on a
					// line. The JSON body must fit inside that single Receive.
					var reg = new Regex(@"(\{.*})", RegexOptions.Multiline);
					System.Text.RegularExpressions.Match m = reg.Match(recStr);

					if (m.Success)
					{
						dynamic healthResponse = JsonConvert.DeserializeObject(m.ToString());

						// healthcheck must hold at least two entries. The first must carry "php"
						// and the second "cache", both equal to "pass". Any other shape throws and
						// is logged, and result stays false.
						if (healthResponse.healthcheck.Count > 1)
						{
							result = healthResponse.healthcheck[0].php.Value.Equals("pass")
								&& healthResponse.healthcheck[1].cache.Value.Equals("pass");
						}

					}

				}
				catch (Exception ex)
				{
					_Logger.Error("Error connecting socket: " + ex.Message);
				}
				finally
				{
					try
					{
						// Shutdown may throw if the connection never opened. That error is
						// swallowed so Close still runs.
						socket.Shutdown(SocketShutdown.Both);
					}
					catch (Exception)
					{
					}
					socket.Close();
				}
			}
		}
		catch (Exception ex)
		{
			result = false;
			_Logger.Error("Error Creating Socket for Webcast test: " + ex.Message);
		}

		// Build Message.
		resultString = result ? "There is a connection to stats engine" : "No connection to stats engine";

		// Send reply
		return result;

	}

	/// <summary>
	/// Send Diagnostics to Stream Engine
	/// </summary>
	/// <param name="jsonDiagString">Diagnostics JSON String</param>
	/// <param name="MatchKey">The Stream Engine Match Key</param>
	/// <returns>true/false</returns>
	public static bool SE_sendDiagnosticResult(string jsonDiagString, string MatchKey)
	{
		try
		{
			// Set WebAPI Value
			SEClient.BaseUrl = new Uri(API_SysDiag_BaseURL);

			SEClient.Timeout = 10000;

			var request = new RestRequest("volleyball/results", Method.POST);

			// The JSON payload is sent as the request body under a "text/xml" content type.
			request.AddParameter("text/xml", jsonDiagString, ParameterType.RequestBody); // This is the payload

			var response = SEClient.Execute(request);

			// The reply must be JSON. A non-JSON reply throws and returns false. Otherwise the
			// method returns whether the server took the results (a 2xx status).
			dynamic myjson = JsonConvert.DeserializeObject(response.Content.ToString());

			string se_response_message = myjson.message;

			return response.IsSuccessful;
		}
		catch (Exception ex)
		{
			_Logger.Error("SE_sendDiagResult: " + ex.ToString());
			return false;
		}
	}

	/// <summary>
	/// Get Upload Speed
	/// Sends a 2MB dummy file to the Server.
	/// </summary>
	/// <param name="matchkey">Match Key ON Stream Engine</param>
	/// <param name="resultSpeedString">Result Message</param>
	/// <returns>true/false</returns>
	public static bool getUploadSpeed(string matchkey, ref string resultSpeedString)
	{
		resultSpeedString = "0 Mbps";

		try
		{
			// Set WebAPI Value
			SEClient.BaseUrl = new Uri(API_SysDiag_BaseURL);
			SEClient.Timeout = 30000;

			var request = new RestRequest("/test/uploadspeed", Method.POST);

			request.AddUrlSegment("ak", API_Key);
			request.AddUrlSegment("streamKey", matchkey);

			request.Timeout = 30000;
			long size = 0;

			// The dummy file is created once and reused after that. Its size comes from the file
			// on disk, which includes the newline written after each line.
			String fileAbsolutePath = createDummyFileToSend(ref size);

			request.AddFile("file", fileAbsolutePath);

			// Get Current Seconds
			long now = DateTime.Now.Ticks;

			// An upload that fails or that the server rejects ends in the catch below.
			IRestResponse response = SEClient.Execute(request);
			if (!response.IsSuccessful)
			{
				throw response.ErrorException ?? new Exception("Upload rejected: " + response.StatusCode);
			}


			// Get Elapsed Seconds, with their fraction.
			double elapsedSeconds = (DateTime.Now.Ticks - now) / 10000000.0;


			// Calculate Mbps
			float Mbps = 0;

			if (elapsedSeconds > 0)
			{
				// The same arithmetic as the download test.
				Mbps = (float)((size / (elapsedSeconds)) * 8) / 1024 / 1024;
			}

			if (Mbps >= 1)
			{
				resultSpeedString = String.Format("{0:.##} Mbps", Mbps);
			}


			return true;
		}
		catch (Exception ex)
		{
			_Logger.Error("getUploadSpeed: " + ex.ToString());
			return false;
		}
	}

	/// <summary>
	/// Create a File to send.
	/// </summary>
	/// <param name="size">Return the size of the file.</param>
	/// <returns>Absolute path of the file on the disk.</returns>
	public static string createDummyFileToSend(ref long size)
	{

		// working_Folder is set only by the constructor. Calling this before an instance exists
		// builds the path from an unset folder.
		Directory.CreateDirectory(Path.Combine(working_Folder, "Temp"));

		string fpath = Path.Combine(working_Folder, "Temp", "Dummy_File_ToSend");

		if (!File.Exists(fpath))
		{
			using (StreamWriter sw = new StreamWriter(fpath))
			{
				string s = "19788947295nfn1fihf51o5hukl5";

				size = 0;
				// Lines are appended until more than 2 MiB (2,097,152) of encoded characters are
				// written. The newlines are not counted, so the file ends up slightly larger.
				while (size < 2097153)
				{
					string sENC = PlugIn_DB_Library.Base64Encode(s);
					sw.WriteLine(sENC);
					size = size + sENC.Length;
				}
			}
		}
		else
		{
			size = (new FileInfo(fpath)).Length;
		}

		return fpath;
	}

	#endregion System Diagnostic WebAPI

	#region License WebAPI


	/// <summary>
	/// Get the Match list tied to that LicenseKey
	/// </summary>
	/// <param name="LicenseKey">The License Key</param>
	/// <returns>License JSON String</returns>
	public static string getMatchesByLicenseKey(string LicenseKey)
	{
		try
		{
			// Set WebAPI Value
			SEClient.BaseUrl = new Uri(License_BaseURL);

			// The license URL has the form {licenseCode}/{machineId}. The same fixed machineId
			// must also be given to the decryptor below, or decryption will not match.
			var request = new RestRequest("{licenseCode}/{machineId}", Method.GET);

			request.AddParameter("format", "json");
			request.AddUrlSegment("licenseCode", LicenseKey);
			

			// Use this for PMC
			string machineId = "00000000-0000-0000-0000-000000000000";
			
			request.AddUrlSegment("machineId", machineId);


			var response = SEClient.Execute(request);

			var jsonSerializerSettings = new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				MissingMemberHandling = MissingMemberHandling.Ignore,
			};

			var licenseInfo = JsonConvert.DeserializeObject<SE_LicenseInfo>(response.Content, jsonSerializerSettings);
			// A missing response, data or licenseData throws here and the method returns null,
			// just as it does when decryption fails.
			string encryptJson = licenseInfo.response.data.licenseData;
			return DecryptLicenseData(encryptJson, LicenseKey);

		}
		catch (Exception ex)
		{
			_Logger.Error("getMatchesByLicenseKey: " + ex.ToString());
			return null;
		}

	}

    private static string DecryptLicenseData(string licenseData, string licenseKey){
        string machineId = "00000000-0000-0000-0000-000000000000";
        try
        {
            return Code.LicenseDataDecryptor.Decrypt(licenseData, licenseKey, machineId);
        }
        catch (Exception ex)
        {
		    // This log line includes the raw license data.
		    _Logger.Error(String.Format("Failed to decrypt license. Provided data {0}, machineId [{1}]", licenseData, machineId) + ": " + ex.ToString());
            return null;
        }
    }
	#endregion License WebAPI

	#region Local Local Stream Engine Call

	/// <summary>
	/// Get the ID of a Role Enum Type.
	/// </summary>
	/// <param name="IArole">Enum Role</param>
	/// <returns>Int value of the ENUM</returns>
	public static int getIDRole_LS(PlayerRole IArole)
	{
		switch (IArole)
		{
			case PlayerRole.Outside:
				return 1;
			case PlayerRole.Opposite:
				return 2;
			case PlayerRole.MiddleBlocker:
				return 3;
			case PlayerRole.Setter:
				return 4;
			case PlayerRole.Defensive:
				return 5;
			case PlayerRole.Utility:
				return 6;
			case PlayerRole.Middle:
				return 7;
			case PlayerRole.Passer:
				return 8;
			case PlayerRole.Receiver:
				return 9;
			default:
				// Any unmapped role, including None, goes to 0. getIA_PlayerRole_From_LS_Role maps
				// 0 back to None, so the two mappings are inverses for 0 through 9.
				return 0;
		}
	}

	/// <summary>
	/// Get IA Staff Type from Stream Engine Role ID
	/// </summary>
	/// <param name="idRole">Stream Engine Role ID</param>
	/// <returns>Staff Type</returns>
	public static StaffType getIA_StaffType_From_LS_Role(int idRole)
	{
		switch (idRole)
		{
			case 0:
				return StaffType.HeadCoach;
			case 1:
				return StaffType.Coach;
			default:
				// Only 0 and 1 are mapped. Every other id falls back to HeadCoach.
				return StaffType.HeadCoach;
		}
	}

	/// <summary>
	/// Get IA Player Role from Stream Engine ID Roles.
	/// </summary>
	/// <param name="idRole">Stream Engine ID Role.</param>
	/// <returns>Player Role</returns>
	public static PlayerRole getIA_PlayerRole_From_LS_Role(int idRole)
	{
		switch (idRole)
		{
			case 1:
				return PlayerRole.Outside;
			case 2:
				return PlayerRole.Opposite;
			case 3:
				return PlayerRole.MiddleBlocker;
			case 4:
				return PlayerRole.Setter;
			case 5:
				return PlayerRole.Defensive;
			case 6:
				return PlayerRole.Utility;
			case 7:
				return PlayerRole.Middle;
			case 8:
				return PlayerRole.Passer;
			case 9:
				return PlayerRole.Receiver;
			default:
				return PlayerRole.None;
		}
	}

	/// <summary>
	/// Convert IA String Values to Stream Engine StaffType Enum.
	/// </summary>
	/// <param name="staffType">IA String Value</param>
	/// <returns>Staff Type Enum</returns>
	public static StaffType getLS_StaffType_From_IA_StaffType(string staffType)
	{
		switch (staffType)
		{
			case "HEAD_COACH":
				return StaffType.HeadCoach;
			case "COACH":
				return StaffType.Coach;
			case "ASSISTANT_COACH":
				return StaffType.AssistantCoach;
			default:
				// Unknown or null strings become Trainer. The match is exact and case-sensitive.
				return StaffType.Trainer;
		}
	}

	/// <summary>
	/// Convert IA String Values to Stream Engine RefereeType Enum.
	/// </summary>
	/// <param name="refereeType">IA String Value</param>
	/// <returns>Referee Type Enum</returns>
	public static RefereeType getLS_RefereeType_From_IA_RefereefType(string refereeType)
	{
		switch (refereeType)
		{
			case "1ST_REFEREE":
				return RefereeType.FirstReferee;
			case "2ND_REFEREE":
				return RefereeType.SecondReferee;
			case "VIDEO_ASSISTANT_REFEREE":
				// "VIDEO_ASSISTANT_REFEREE" is mapped to GameSupervisor.
				return RefereeType.GameSupervisor;
			case "LINE_JUDGE":
				return RefereeType.LineJudge;
			default:
				// An unknown or null value falls back to FirstReferee, so it cannot be told apart
				// from "1ST_REFEREE".
				return RefereeType.FirstReferee;
		}
	}

	/// <summary>
	/// Convert IA String Values to Stream Engine OperatorType Enum.
	/// </summary>
	/// <param name="operatorType">IA String Value</param>
	/// <returns>Operator Type Enum</returns>
	public static OperatorType getLS_OperatorType_From_IA_OperatorType(string operatorType)
	{
		switch (operatorType)
		{
			case "STATISTICIAN":
				return OperatorType.Statistician;
			case "SCOREKEEPER":
				return OperatorType.Scorekeeper;
			case "ASSISTANT_SCOREKEEPER":
				return OperatorType.AssistantScorekeeper;
			case "TIMEKEEPER":
				// TIMEKEEPER and ASSISTANT_SCOREKEEPER both map to AssistantScorekeeper, so this
				// mapping cannot be reversed.
				return OperatorType.AssistantScorekeeper;
			case "VIDEO_ASSISTANT_REFEREE":
				return OperatorType.GameSupervisor;
			default:
				return OperatorType.Statistician;
		}
	}

	internal static object getGenderFromEnum(Gender gender)
	{
		switch (gender)
		{
			// The result is returned as a boxed int. Any value other than Male or Female becomes
			// 2.
			case Gender.Male: return 0;
			case Gender.Female: return 1;
			default: return 2;
		}
	}

	internal static object getInConferenceFromEnum(InConference inConference)
	{
		switch (inConference)
		{
			case InConference.No: return 0;
			case InConference.Yes: return 1;
			// -1 marks any value other than No or Yes.
			default: return -1;
		}
	}

	internal static object getOfficialRoleFromEnum(RefereeType type)
	{
		switch (type)
		{
			case RefereeType.FirstReferee: return 0;
			case RefereeType.SecondReferee: return 1;
			case RefereeType.GameSupervisor: return 2;
			case RefereeType.LineJudge: return 3;
			case RefereeType.ChiefScorer: return 4;
			case RefereeType.Scorer: return 5;
			case RefereeType.StatisticsOperator: return 6;
			// -1 marks every referee type not listed here.
			default: return -1;
		}
	}

	internal static object getStaffRoleFromEnum(StaffType type)
	{
		switch (type)
		{
			case StaffType.HeadCoach: return 0;
			case StaffType.Coach: return 1;
			// AssistantCoach shares id 1 with Coach.
			case StaffType.AssistantCoach: return 1;
			// The default returns the enum value HeadCoach boxed as StaffType, not the int 0.
			// Callers receive an object of a different type for unmatched values.
			default: return StaffType.HeadCoach;
		}
	}
	#endregion Local Local Stream Engine Call
}
