/*
 * Provides a fixed menu of named project queries for the version-control view, a title that
 * describes a filter's date range, and conversion of a filter to and from XML. filters() builds a
 * new array on each call, but the 30-day entry is the shared defaultFilter instance and both
 * checked-out entries share one state array. contextualTitle and the XML helpers read only the
 * query fields and display name they are given.
 */
using System.Xml.Linq;
using CALTADEX.f;

namespace CALTADEX.CALVORIX.VersionControl
{
	public class Filter
	{
		public string displayName { get; set; }
		public CALVORIXProjectQuery query { get; set; }
	}

	public static class Filters
	{
		public static readonly Filter defaultFilter = new Filter() { displayName = "Last 30 days", query = new CALVORIXProjectQuery() { modificationPeriod = System.TimeSpan.FromDays(30) } };
		/// <summary>
		/// Each call returns new Filter objects except defaultFilter, which is the same instance
		/// every time, so a change to its query shows in every later list.
		/// </summary>
		public static Filter[] filters()
		{
			return new[] {
				new Filter() { displayName = "Last 7 days", query = new CALVORIXProjectQuery() { modificationPeriod = System.TimeSpan.FromDays(7) } },
				defaultFilter,
				new Filter() { displayName = "Last 90 days", query = new CALVORIXProjectQuery() { modificationPeriod = System.TimeSpan.FromDays(90) } },
				new Filter() { displayName = "Active", query = new CALVORIXProjectQuery() { projectState = CALVORIXProjectState.Active } },
				new Filter() { displayName = "Awaiting QC", query = new CALVORIXProjectQuery() { projectState = CALVORIXProjectState.AwaitingQC } },
			new Filter() { displayName = "Checked Out", query = new CALVORIXProjectQuery() { projectStates = checkedOutStates } },
			new Filter() { displayName = "Checked Out (by me)", query = new CALVORIXProjectQuery() { projectStates = checkedOutStates, operationUser = CALVORIXProjectQuery.signedInUser } },
				new Filter() { displayName = "Awaiting Signoff", query = new CALVORIXProjectQuery() { projectState = CALVORIXProjectState.AwaitingSignoff } },
				new Filter() { displayName = "Signed Off", query = new CALVORIXProjectQuery() { projectState = CALVORIXProjectState.Complete } },
				new Filter() { displayName = "Signed Off (by me)", query = new CALVORIXProjectQuery() { projectState = CALVORIXProjectState.Complete, operationUser = CALVORIXProjectQuery.signedInUser } },
				new Filter() { displayName = "All", query = new CALVORIXProjectQuery() },
			};
		}
		
		/// <summary>
		/// Both "Checked Out" queries point at this one array rather than copies.
		/// </summary>
		static readonly CALVORIXProjectState[] checkedOutStates =  new[] { CALVORIXProjectState.CheckedOut, CALVORIXProjectState.CheckedOutReadonly, CALVORIXProjectState.QCCheckedOut, CALVORIXProjectState.QCCheckedOutReadonly, CALVORIXProjectState.SignoffCheckedOutReadonly, CALVORIXProjectState.CompleteCheckedOut, };

		public static string contextualTitle(System.DateTime refDate, Filter filter)
		{
			// MinValue and MaxValue act as "no bound" markers, so a bound counts only when it is
			// moved inward from them.
			var hasAfter = filter.query.modifiedAfter > System.DateTime.MinValue;
			var hasBefore = filter.query.modifiedBefore < System.DateTime.MaxValue;
			var span = System.TimeSpan.MaxValue;
			// span is TimeSpan.MaxValue minus the period, so it is within a day of zero only when
			// modificationPeriod is within a day of TimeSpan.MaxValue.
			span = span.Subtract(filter.query.modificationPeriod);
			// Any other period wins over explicit bounds; e.g. a 7-day period with refDate 10
			// March gives "Last 7 days (3 March - 10 March)" in the short date format.
			if (System.Math.Abs(span.TotalDays) > 1) {
				return $"{filter.displayName} ({refDate.Subtract(filter.query.modificationPeriod).ToShortDateString()} - {refDate.ToShortDateString()})";
			}
			else if (hasAfter && hasBefore) {
				return $"{filter.displayName} ({filter.query.modifiedAfter.ToShortDateString()} - {filter.query.modifiedBefore.ToShortDateString()})";
			}
			else if (hasAfter) {
				return $"{filter.displayName} (after {filter.query.modifiedAfter.ToShortDateString()})";
			}
			else if (hasBefore) {
				return $"{filter.displayName} (before {filter.query.modifiedBefore.ToShortDateString()})";
			}
			return $"{filter.displayName} (All Results)";
		}

		public static XElement xml(Filter f)
		{
			return new XElement("filter", 
				new XAttribute("displayName", f.displayName),
				CFRXML.projectQuery(f.query));
		}

		/// <summary>
		/// Reading .Value throws a NullReferenceException when the element has no displayName
		/// attribute.
		/// </summary>
		public static Filter filter(XElement xml)
		{
			return new Filter() {
				displayName = xml.Attribute("displayName").Value,
				query = CFRXML.projectQuery(xml.Element("projectQuery")),
			};
		}
	}
}
