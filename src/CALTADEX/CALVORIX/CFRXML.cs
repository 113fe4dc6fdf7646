/*
 * Converts the store's record types to and from XElement, with each pair of same-named overloads
 * writing an element from an object and reading one back. Scalar fields go into attributes and
 * free text (notes, log content) into a CDATA body. DateTime values are stored as Ticks and enums
 * by name. Readers take Attribute(...).Value directly, so a missing required attribute raises
 * NullReferenceException; only project state, transition before and the query's state attributes
 * have fallbacks. No reader checks the name of the element it is given.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace CALTADEX.CALVORIX
{
  public static class CFRXML
  {
	/// <summary>
	/// permissions and userType are read with Enum.Parse, which accepts a name, a comma-separated
	/// list of names or a number, so a combined permissions value reads back intact.
	/// </summary>
	public static CALVORIXUser user(XElement x)
	{
	  return new CALVORIXUser
		{
		  domain = x.Attribute(XName.Get("domain")).Value,
		  name = x.Attribute(XName.Get("name")).Value,
		  active = bool.Parse(x.Attribute(XName.Get("active")).Value),
		  permissions = (CALVORIXPermissions)Enum.Parse(typeof(CALVORIXPermissions), x.Attribute(XName.Get("permissions")).Value),
		  userType = (CALVORIXUserType)Enum.Parse(typeof(CALVORIXUserType), x.Attribute(XName.Get("userType")).Value)
		};
	}

	/// <summary>
	/// The bool active is written as true or false, which bool.Parse in the reader accepts.
	/// </summary>
	public static XElement user(CALVORIXUser u)
	{
	  return new XElement(XName.Get("user",""),
												new XAttribute(XName.Get("domain"), u.domain),
												new XAttribute(XName.Get("name"), u.name),
												new XAttribute(XName.Get("active"), u.active),
												new XAttribute(XName.Get("permissions"), u.permissions.ToString()),
												new XAttribute(XName.Get("userType"), u.userType.ToString())
		);
	}
	
	public static CALVORIXPasswordValidationResult passwordValidationResult(XElement xml)
	{
	  return new CALVORIXPasswordValidationResult
		{
		  reason = xml.Attribute(XName.Get("reason")).Value,
		  validated = bool.Parse(xml.Attribute(XName.Get("validated")).Value)
		};
	}

	public static XElement passwordValidationResult(CALVORIXPasswordValidationResult r)
	{
	  // A null reason is written as an empty string, so it reads back as an empty string rather
	  // than null.
	  return new XElement(XName.Get("passwordValidtionResult"),
												new XAttribute(XName.Get("reason"), r.reason ?? ""),
												new XAttribute(XName.Get("validated"), r.validated)
		);
	}

	/// <summary>
	/// Reads the body text as logcontent. The vcuser attribute that logEvent(CALVORIXLogEvent) writes is
	/// not read back, so vcuser is lost on a round trip.
	/// </summary>
	public static CALVORIXLogEvent logEvent(XElement xml)
	{
	  // timestamp is rebuilt from raw ticks, so the DateTimeKind of the written value is not kept;
	  // the same holds for every timestamp read in this class.
	  return new CALVORIXLogEvent
		{
		  logcontent = xml.Value,
		  machine = xml.Attribute(XName.Get("machine")).Value,
		  logaction = xml.Attribute(XName.Get("action")).Value,
		  timestamp = new DateTime(long.Parse(xml.Attribute(XName.Get("timestamp")).Value)),
		  winuser = xml.Attribute("winuser").Value,
		};
	}

	public static XElement logEvent(CALVORIXLogEvent ev)
	{
	  return new XElement(XName.Get("accessEvent"),
												new XAttribute(XName.Get("action"), ev.logaction),
												new XAttribute(XName.Get("machine"), ev.machine),
												new XAttribute(XName.Get("timestamp"), ev.timestamp.Ticks),
												new XAttribute(XName.Get("vcuser"), ev.vcuser),
												new XAttribute(XName.Get("winuser"), ev.winuser),
												new XCData(ev.logcontent)
		);
	}

	/// <summary>
	/// Expects exactly the shape written by projectLog(CALVORIXProjectLog): one project child followed
	/// by any number of operation children. With no operation children the log is an empty array.
	/// </summary>
	public static CALVORIXProjectLog projectLog(XElement xml)
	{
	  // If the project child is missing, null is passed into project(XElement), which then throws.
	  // Operations keep their document order.
	  return new CALVORIXProjectLog
		  (
		   project(xml.Element(XName.Get("project"))),
		   xml.Elements(XName.Get("operation")).Select(operation).ToArray()
		  );
	}
	
	public static XElement projectLog(CALVORIXProjectLog p)
	{
	  // The root is named log, with the project element first and then one operation element for
	  // each log entry.
	  return new XElement
		(
		 XName.Get("log"),
		 
		 project(p.project),
			 
		 p.log.Select(operation)
		);
	}
	 
	public static CALVORIXProject project(XElement xml)
	{
	  // notes is the element's whole text value, that is, the CDATA section that
	  // project(CALVORIXProject) writes.
	  return new CALVORIXProject
		{
		  createdTimestamp = new DateTime(long.Parse(xml.Attribute(XName.Get("created")).Value)),
		  id = xml.Attribute(XName.Get("id")).Value,
		  name = xml.Attribute(XName.Get("name")).Value,
		  notes = xml.Value,
		  state = (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), (xml.Attribute(XName.Get("state")) == null)?CALVORIXProjectState.Unassigned.ToString():(xml.Attribute(XName.Get("state")).Value))
		};
	}
	 
	public static XElement project(CALVORIXProject p)
	{
	  return new XElement(XName.Get("project"),
		  new XAttribute(XName.Get("created"), p.createdTimestamp.Ticks),
		  new XAttribute(XName.Get("id"), p.id),
		  new XAttribute(XName.Get("name"), p.name),
			new XAttribute(XName.Get("state"), p.state),
		  new XCData(p.notes));
	}

	public static CALVORIXOperation operation(XElement xml)
	{
	  // The type attribute holds operation_raw exactly as written, not a parsed event.
	  return new CALVORIXOperation
		{
		  notes = xml.Value,
		  operation_raw = xml.Attribute(XName.Get("type")).Value,
		  payloadID = xml.Attribute(XName.Get("payloadID")).Value,
		  projectID = xml.Attribute(XName.Get("projectID")).Value,
		  timestamp = new DateTime(long.Parse(xml.Attribute(XName.Get("timestamp")).Value)),
		  user = xml.Attribute(XName.Get("user")).Value
		};
	}
	
	public static XElement operation(CALVORIXOperation p)
	{
	  return new XElement
		(XName.Get("operation"),
		 
		 new XAttribute(XName.Get("type"), p.operation_raw),
		 new XAttribute(XName.Get("payloadID"), p.payloadID),
		 new XAttribute(XName.Get("projectID"), p.projectID),
		 new XAttribute(XName.Get("timestamp"), p.timestamp.Ticks),
		 new XAttribute(XName.Get("user"), p.user),

		 new XCData(p.notes)
		);
	}

	public static XElement projectQuery(CALVORIXProjectQuery q)
	{
	  // Null text fields are written as empty strings, so after a round trip operationUser,
	  // projectId and projectName are empty strings instead of null.
	  return new XElement
		(XName.Get("projectQuery"),
		 
		 new XAttribute(XName.Get("modifiedAfter"), q.modifiedAfter.Ticks),
		 new XAttribute(XName.Get("modifiedBefore"), q.modifiedBefore.Ticks),
		 new XAttribute(XName.Get("modificationPeriod"), q.modificationPeriod.Days),
		 new XAttribute
		   (XName.Get("projectStates"),
		   	string.Join(",", q.projectStates.Select(s => s.ToString()))
		  ),

			new XAttribute(XName.Get("operationUser"), q.operationUser ?? ""),
			new XAttribute(XName.Get("projectId"), q.projectId ?? ""),
			new XAttribute(XName.Get("projectName"), q.projectName ?? "")
		);
	}
	
	public static CALVORIXProjectQuery projectQuery(XElement xml)
	{
	  return new CALVORIXProjectQuery
		{
		  modifiedAfter = new DateTime(long.Parse(xml.Attribute(XName.Get("modifiedAfter")).Value)),
		  modifiedBefore = new DateTime(long.Parse(xml.Attribute(XName.Get("modifiedBefore")).Value)),
		  modificationPeriod = TimeSpan.FromDays(int.Parse(xml.Attribute(XName.Get("modificationPeriod")).Value)),
		  projectStates = (
		    (xml.Attribute(XName.Get("projectState")) == null)
		      ?new CALVORIXProjectState[0]
		      :new[] { (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), xml.Attribute(XName.Get("projectState")).Value) }
		  )
		  .Concat
		  (
		    (xml.Attribute(XName.Get("projectStates")) != null)
		      ? xml.Attribute(XName.Get("projectStates")).Value.Split(',').Where(s => Enum.TryParse<CALVORIXProjectState>(s, out var state)).Select(s => (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), s))
		      : new CALVORIXProjectState[0]
		  ).ToArray(),
		  operationUser = xml.Attribute(XName.Get("operationUser")).Value,
			projectId = xml.Attribute(XName.Get("projectId")).Value,
			projectName = xml.Attribute(XName.Get("projectName")).Value
		};
	}

	public static CALVORIXPayload payload(XElement xml)
	{
	  return new CALVORIXPayload
		{
		  hash = xml.Attribute(XName.Get("hash")).Value,
		  id = xml.Attribute(XName.Get("id")).Value,
		  timestamp = new DateTime(long.Parse(xml.Attribute(XName.Get("timestamp")).Value)),
		  user = xml.Attribute(XName.Get("user")).Value,
		};
	}

	public static XElement payload(CALVORIXPayload p)
	{
	  return new XElement
		  (XName.Get("payload"),
		   
		   new XAttribute(XName.Get("hash"), p.hash),
		   new XAttribute(XName.Get("id"), p.id),
		   new XAttribute(XName.Get("timestamp"), p.timestamp.Ticks),
		   new XAttribute(XName.Get("user"), p.user)
		  );
	}

  /// <summary>
  /// The enum values are written through their ToString names, which the reader parses back.
  /// </summary>
  public static XElement transition(CALVORIXProjectTransition x)
  {
    return new XElement
      (XName.Get("transition"),

        new XAttribute(XName.Get("before"), x.before),
        new XAttribute(XName.Get("after"), x.after),
        new XAttribute(XName.Get("event"), x.@event)
      );
  }

 public static CALVORIXProjectTransition transition(XElement x)
  {
    // A missing before attribute defaults to Unassigned; after and event are required.
    return new CALVORIXProjectTransition
    {
      before = (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), x.Attribute(XName.Get("before"))?.Value ?? CALVORIXProjectState.Unassigned.ToString()),
      after = (CALVORIXProjectState)Enum.Parse(typeof(CALVORIXProjectState), x.Attribute(XName.Get("after")).Value),
      @event = (CALVORIXProjectEvent)Enum.Parse(typeof(CALVORIXProjectEvent), x.Attribute(XName.Get("event")).Value)
    };
  }
  }
}
