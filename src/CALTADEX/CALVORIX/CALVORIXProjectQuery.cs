using System;

namespace CALTADEX.CALVORIX {
  /// <summary>
  /// The defaults match every project, so new CALVORIXProjectQuery() is the "All" filter.
  /// </summary>
  public class CALVORIXProjectQuery {
    /// <summary>
    /// Stands for the signed-in user in a saved filter; expand puts the user's name in its place.
    /// </summary>
    public static readonly string signedInUser = "$(signed-in-user)";

    public DateTime modifiedAfter { get; set; } = DateTime.MinValue;
    public DateTime modifiedBefore { get; set; } = DateTime.MaxValue;
    public TimeSpan modificationPeriod { get; set; } = TimeSpan.MaxValue;
    public CALVORIXProjectState[] projectStates { get; set; } = new CALVORIXProjectState[0];
    public string operationUser { get; set; }
    public string projectId { get; set; }
    public string projectName { get; set; }

    public CALVORIXProjectState projectState {
      set => projectStates = new[] { value };
    }

    public CALVORIXProjectQuery expand(string userName) {
      var res = (CALVORIXProjectQuery)MemberwiseClone();
      if (operationUser == signedInUser)
        res.operationUser = userName;
      return res;
    }
  }
}
