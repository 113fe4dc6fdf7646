/*
 * Talks to a version-control server by posting XML requests over HTTP and reading back XML or raw
 * bytes. connect adds a trailing slash to the URL, sends a "version" request, and returns the
 * Client only if the server's schema attribute equals SCHEMA_VERSION.N. ClientAPI wraps that
 * Client and builds each request as a "request" element with a type attribute, machine and user
 * details, and named child elements. Replies pass through HttpXml, which turns an ERROR root into
 * ClientAPIXMLException and gives callbacks null for an empty body. File uploads go as multipart
 * content to their own endpoint.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;
using System.IO;

namespace CALTADEX.CALVORIX.VersionControl.Comms
{

	public class Client
    {
		/// <summary>
		/// The constructor is private and connect is its only shown caller, so this always ends
		/// with "/".
		/// </summary>
		public readonly string baseURI;
		Client(string url)
		{
			baseURI = url;
		}

		/// <summary>
		/// The path is appended with no separator, so a base ending in "/" plus "req" gives
		/// ".../req", and a leading "/" in path would double the slash.
		/// </summary>
		public Uri uri(string path, params KeyValuePair<string, string>[] query)
		{
			return new Uri(baseURI + path + queryify(query));
		}

		static string queryify(KeyValuePair<string, string>[] query)
		{
			// A null or empty array yields an empty string, so no "?" is added.
			if (query != null && query.Length >= 1)
			{
				// Values are escaped, so a space, '&' or non-ASCII character reaches the server as
				// given; keys are joined as given.
				return "?" + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
			}
			return "";
		}

		public static Task<Client> connect(string url)
		{
			// ensure trailing slash on URL to indicate it is a collection
			if (!url.EndsWith("/"))
			{
				// Without the slash, "req" would be glued onto the last path segment.
				url = url + "/";
			}

			var c = new Client(url);

			XElement requestContent = new XElement("request", new XAttribute("type", "version"));

			return c.request(requestContent, async (HttpResponseMessage res) =>
			{
				return await HttpXml.bodyXML(res, (XElement xml) =>
				{
					// A missing schema attribute reads as -1 and so reaches the mismatch check; a
					// non-numeric value makes int.Parse throw FormatException.
					var i = int.Parse(xml.Attribute("schema")?.Value ?? "-1");
					if (i != SCHEMA_VERSION.N)
					{
						throw new NotSupportedException(String.Format("Incompatible server version (expected {0}, received {1})", SCHEMA_VERSION.N, i));
					}
					return c;
				});
			});
		}

		/// <summary>
		/// Each call creates and disposes its own HttpClient and posts to baseURI + "req". A
		/// non-success status throws HttpRequestException before f ever sees the response.
		/// </summary>
		public async Task<T> request<T>(XElement requestContent, Func<HttpResponseMessage, Task<T>> f)
		{
			using (HttpClient client = new HttpClient())
			{
				var response = await client.PostAsync(uri("req"), HttpXml.XMLContent(requestContent));
				response.EnsureSuccessStatusCode();
				return await f(response);
			}
		}

		/// <summary>
		/// Same pattern as request, but with any URI and any content; the multipart upload uses it.
		/// </summary>
		public async Task<T> post<T>(Uri uri, HttpContent requestContent, Func<HttpResponseMessage, Task<T>> f)
		{
			using (HttpClient client = new HttpClient())
			{
				var response = await client.PostAsync(uri, requestContent);
				response.EnsureSuccessStatusCode();
				return await f(response);
			}
		}
	}

	public static class HttpXml
	{
		/// <summary>
		/// An empty body calls f with null, so each callback must cope with null. A non-empty body
		/// is parsed and checked for ERROR first, and malformed XML throws from XElement.Parse.
		/// </summary>
		public static async Task<T> bodyXML<T>(HttpResponseMessage res, Func<XElement, T> f)
		{
			var bodyString = await res.Content.ReadAsStringAsync();
			if (bodyString.Length > 0)
			{
				var xml = checkForError(XElement.Parse(bodyString));
				return f(xml);
			}
			return f(null);
		}


		public static async Task<XElement> bodyXML(HttpResponseMessage res)
		{
			var bodyString = await res.Content.ReadAsStringAsync();
			if (bodyString.Length > 0)
			{
				return checkForError(XElement.Parse(bodyString));
			}
			return null;
		}

		public static XElement checkForError(XElement xml)
		{
			// Only the local name is compared, so a namespace is ignored. The match is
			// case-sensitive, so "error" passes through.
			if (xml.Name.LocalName == "ERROR")
			{
				throw new ClientAPIXMLException(xml);
			}
			return xml;
		}

		public static HttpContent XMLContent(XElement x)
		{
			// The XML is sent as UTF-8 bytes with content type text/xml.
			return new ByteArrayContent(Encoding.UTF8.GetBytes(x.ToString()))
			{
				Headers = { ContentType = MediaTypeHeaderValue.Parse("text/xml") }
			};
		}
	}

	public class ClientAPIXMLException : Exception
    {
		public ClientAPIXMLException(XElement error) { this.error = error; }
		public XElement error { get; private set; }
		/// <summary>
		/// Message is the combined text of all text nodes under the ERROR element.
		/// </summary>
		public override string Message { get { return error.Value; } }
	}

	public class ClientAPI
    {
		public ClientAPI(Client client)
		{
			this.c = client;
		}

		Client c { get; set; }

		public string baseURI { get { return c.baseURI; } }

		/// <summary>
		/// This overload parses the body and hands f the root element. The overload below hands f
		/// the raw response, for non-XML replies such as payloadContent.
		/// </summary>
		Task<T> XMLRequest<T>(XElement reqContent, Func<XElement, T> f)
		{
			return c.request(reqContent, async (HttpResponseMessage res) =>
			{
				return await HttpXml.bodyXML(res, f);
			});
		}

		Task<T> XMLRequest<T>(XElement reqContent, Func<HttpResponseMessage, Task<T>> f)
		{
			return c.request(reqContent, f);
		}
		




		/// <summary>
		/// The array is rebuilt on every read, so usertime is the local DateTime.Now in
		/// 100-nanosecond ticks at the moment the request is built.
		/// </summary>
		XElement[] standardArgs {
			get
			{
				return new XElement[] {
					new XElement("machine", Environment.MachineName),
					new XElement("winuser", Environment.UserName),
					new XElement("windomain", Environment.UserDomainName),
					new XElement("usertime", DateTime.Now.Ticks)
				};
			} }

		/// <summary>
		/// Each pair becomes a child element named by its key. A call with only a type string picks
		/// the non-params overload below, and XElement arguments pick the object[] overload.
		/// </summary>
		XElement buildRequest(string req, params KeyValuePair<string, string>[] args)
		{
			return new XElement("request", new XAttribute("type", req),  standardArgs,
								args.Select(a => new XElement(a.Key, a.Value)));
		}

		XElement buildRequest(string req)
		{
			return new XElement("request", new XAttribute("type", req),  standardArgs);
		}

		XElement buildRequest(string req, params object[] content)
		{
			return new XElement("request", new XAttribute("type", req),  standardArgs, content);
		}

		/// <summary>
		/// The argument is ignored, so callers get true whenever the reply was not an ERROR and
		/// nothing threw.
		/// </summary>
		bool verifyResultXML(XElement a)
		{
			return true;
		}


		public Task<IEnumerable<CALVORIXUser>> users()
		{
			return XMLRequest(buildRequest("users"), (XElement xml) =>
			{
				// Each child of the root becomes one user. Select is lazy, so CFRXML.user runs
				// only when the result is enumerated.
				return xml.Elements().Select(CFRXML.user);
			});
		}

		public Task<CALVORIXPasswordValidationResult> validatePassword( string user,  string password)
		{
			return XMLRequest(buildRequest("validatePassword",
												new KeyValuePair<string, string>("user", user),
												new KeyValuePair<string, string>("password", password)),  CFRXML.passwordValidationResult);

		}

		public Task<IEnumerable<CALVORIXPasswordValidationResult>> validateEmergencyAccess(
			string targetUser,   string user,   string password,   string user2,   string password2)
		{
			
			// The target user goes as "user", and the two approving users go as user1/password1
			// and user2/password2. The reply holds one validation result per child element.
			return XMLRequest(buildRequest("validateEmercencyAccess",
												new KeyValuePair<string, string>("user", targetUser), // the user on which the emergency will be actioned
												new KeyValuePair<string, string>("user1", user),
												new KeyValuePair<string, string>("password1", password),
												new KeyValuePair<string, string>("user2", user2),
												new KeyValuePair<string, string>("password2", password2)),  (XElement xml) => {
													return xml.Elements().Select(CFRXML.passwordValidationResult);
												});
		}

		public Task<bool> setPassword( string user, string oldPassword,  string newPassword)
		{
			return XMLRequest(buildRequest("setPassword",
												new KeyValuePair<string, string>("user", user),
												new KeyValuePair<string, string>("oldPassword", oldPassword),
												new KeyValuePair<string, string>("newPassword", newPassword)), verifyResultXML);
		}

		public Task<CALVORIXProject> project( string projectID)
		{
			return XMLRequest(buildRequest("project",
												new KeyValuePair<string, string>("projectID", projectID)), CFRXML.project);
			
		}

		public Task<CALVORIXPayload> payload( string payloadID)
		{
			return XMLRequest(buildRequest("payload",
												new KeyValuePair<string, string>("payloadID", payloadID)), CFRXML.payload);
		}

		public Task<bool> projectExists( string projectName)
		{
			return XMLRequest(buildRequest("projectExists",
												new KeyValuePair<string, string>("projectName", projectName)), (XElement xml) =>
			{
				// bool.Parse accepts "true" or "false" in any case with surrounding whitespace;
				// anything else throws FormatException.
				return bool.Parse(xml.Value);
			});
		}

		public Task<IEnumerable<CALVORIXProjectLog>> projectLog( CALVORIXProjectQuery q)
		{
			return XMLRequest(buildRequest("projectLog", CFRXML.projectQuery(q)),
				(XElement xml) => xml.Elements().Select(CFRXML.projectLog));
		}

		public Task<CALVORIXProjectLog> operations( string projectID)
		{
			// The widest time window plus a project id asks for that project's full log.
			// FirstOrDefault returns null when the reply has no entries.
			return XMLRequest(buildRequest("projectLog", CFRXML.projectQuery(new CALVORIXProjectQuery{ modifiedAfter = DateTime.MinValue,  modifiedBefore = DateTime.MaxValue,  modificationPeriod = TimeSpan.MaxValue,  projectId = projectID})),
				(XElement xml) => xml.Elements().Select(CFRXML.projectLog).FirstOrDefault());
		}

		public Task<byte[]> payloadContent(string payloadID)
		{
			return XMLRequest(buildRequest("payloadContent",
				new KeyValuePair<string, string>("payloadid", payloadID)),
				async (HttpResponseMessage res) => {
					// An XML reply means something went wrong: checkForError throws for an ERROR
					// root, and any other XML becomes an ApplicationException. Any other content
					// type is returned as bytes.
					if (res.Content.Headers.ContentType.MediaType == "application/xml")
					{
						var error = await HttpXml.bodyXML(res);
						HttpXml.checkForError(error);
						throw new ApplicationException("Unknwon error: " + error.ToString());
					}
					return await res.Content.ReadAsByteArrayAsync(); });
		}


		/// <summary>
		/// Copies four fields and parses s into the state. Enum.Parse is case-sensitive, accepts
		/// numeric strings, and throws ArgumentException for unknown names.
		/// </summary>
		static CALVORIXProject projectWithState(CALVORIXProject p, string s)
		{
			return new CALVORIXProject
			{
				createdTimestamp = p.createdTimestamp,
				id = p.id,
				name = p.name,
				notes = p.notes,
				state = (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), s)
			};
		}

		public Task transition( string user,  string projectID,  string referencedPayloadID,  string notes,  CALVORIXProjectEvent ev)
		{
			// Null notes are sent as an empty element rather than being left out.
			return XMLRequest(buildRequest("transition",
					new XElement("event", ev.ToString()),
					new XElement("user", user),
					new XElement("notes",notes??""),
					new XElement("projectid", projectID),
					new XElement("payloadid", referencedPayloadID)), verifyResultXML);
		}

		public Task transition(string user,
			string alt1, string alt1pass,
			string alt2, string alt2pass, 
			CALVORIXProject project, string referencedPayloadID,  string notes,  CALVORIXProjectEvent ev)
		{
			// The server's reply text names the new state, which is returned on a copy of project;
			// the caller's project object is left unchanged.
			return XMLRequest(buildRequest("transition",
					new XElement("event", ev.ToString()),
					new XElement("user", user),
					new XElement("emergencyStandinUser1", alt1),
					new XElement("emergencyStandinUser2", alt2),
					new XElement("emergencyStandinPwd1", alt1pass),
					new XElement("emergencyStandinPwd2", alt2pass),
					new XElement("notes", notes??""),
					new XElement("projectid",project.id),
					new XElement("payloadid", referencedPayloadID)), (XElement xml) =>
					{
						return projectWithState(project, xml.Value);
					}
					);
		}



		public Task transition( string user,  string password,  string projectID,  string referencedPayloadID,  string notes,  CALVORIXProjectEvent ev)
		{
			return XMLRequest(buildRequest("transition",
					new XElement("event", ev.ToString()),
					new XElement("user", user),
					new XElement("password", password),
					new XElement("notes", notes??""),
					new XElement("projectid", projectID),
					new XElement("payloadid", referencedPayloadID)), verifyResultXML);
		}

		public Task<CALVORIXPayload> pushNewPayload(string user, string folder)
		{
			// Reads every top-level file of folder into memory, keyed by bare file name;
			// subfolders are not included.
			var fileContent = new Dictionary<string, byte[]>();
			foreach(var f in Directory.EnumerateFiles(folder))
			{
				fileContent.Add(Path.GetFileName(f), File.ReadAllBytes(f));
			}
			return pushNewPayload(user, fileContent.Keys, (f) => fileContent[f]);
		}


		public Task<CALVORIXPayload> pushNewPayload(string user, IEnumerable<string> files, Func<string, byte[]> contents)
		{
			// The user goes in the escaped query string, not in XML, and the reply is parsed as
			// the new payload.
			return c.post(c.uri("pushNewPayload", new KeyValuePair<string, string>("user", user)), multipart(files, contents), (res) => HttpXml.bodyXML(res, CFRXML.payload));
		}

		System.Net.Http.HttpContent multipart(IEnumerable<string> files, Func<string, byte[]> contents)
		{
			var multi = new MultipartContent();
			foreach (var file in files)
			{
				var part = new ByteArrayContent(contents(file));
				// Each part carries its escaped name in a "filename" header, so spaces and
				// non-ASCII characters survive header encoding.
				part.Headers.Add("filename",Uri.EscapeDataString(file));
				multi.Add(part);
			}
			return multi;
		}



		/// <summary>
		/// Two round trips in order: the upload creates a payload whose id createProject then
		/// references. If the second call fails, the payload already exists on the server.
		/// </summary>
		public async Task<CALVORIXProject> addProject(CALVORIXUser user, string name, string notes, IEnumerable<string> files, Func<string, byte[]> contents)
		{
			CALVORIXPayload p = await pushNewPayload(user.name, files, contents);
			return await XMLRequest(buildRequest("createProject",
				new XElement("payload", p.id),
				new XElement("user", user.name),
				new XElement("name", name),
				new XElement("notes", notes)), CFRXML.project);
		}
	}

}
