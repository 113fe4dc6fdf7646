/*
 * Fills a store with synthetic test data: two test users, both stored with the hash of "1", and
 * then n projects, each with a first payload and a randomly chosen chain of operations. generate
 * opens the connection once and supplies random note text. debug_genRows does the writing through
 * DBAPIWrite inside CFRDB.transaction calls on the connection it is given.
 */
using System;
using System.Data;
using System.Linq;
using CALTADEX.CALVORIX;
using CALTADEX.CALVORIX.SQL;

namespace CALTADEX.CALVORIX.CLI
{
  public static class DebugData
  {
    /// <summary>
    /// Fills the store with n generated projects inside one open connection.
    /// </summary>
    public static void generate(DBAPI calvorix, int n)
    {
      Random random = new Random();
      CFRDB.openRunClose(calvorix.connection, c =>
      {
        debug_genRows(c, n, () => genNotes(random));
      });
    }

    /// <summary>
    /// Returns 3 to 12 words, because r.Next(10) yields 0 through 9 and 3 is added; each word is
    /// drawn from Internal.word.all.
    /// </summary>
    static string genNotes(Random r)
    {
      return string.Join
      (
        " ",
        Enumerable.Range(0, r.Next(10) + 3).Select(_ => Internal.word.all[r.Next(Internal.word.all.Length)])
      );
    }
    
    /// <summary>
    /// Rows are written in transactions of up to 1000 projects each, n projects in all.
    /// </summary>
    public static void debug_genRows(IDbConnection c, int n, Func<string> word)
    {
      var user = new CALVORIXUser
      {
        domain = ".",
        name = "test-user",
        permissions = CALVORIXPermissions.AddProject | CALVORIXPermissions.Checkout | CALVORIXPermissions.CheckoutReadOnly,
        userType = CALVORIXUserType.Internal
      };
      
      var password1 = CALVORIXCrypto.hash("1");
      
      var super = new CALVORIXUser
      {
        domain = ".",
        name = "test-super",
        permissions = CALVORIXPermissions.AddProject | CALVORIXPermissions.Approve | CALVORIXPermissions.SelfApprove | CALVORIXPermissions.Checkout | CALVORIXPermissions.CheckoutReadOnly,
        userType = CALVORIXUserType.Internal
      };

      // The users get their own transaction ahead of any project, so they are added even when n is
      // 0.
      CFRDB.transaction(c, q =>
      {
        DBAPIWrite.addUser(q, user, password1);
        DBAPIWrite.addUser(q, super, password1);
      });
      
      var payloadHash = "$$$";
      string projectName(int i) => "Proj" + i;
      
      var rand = new Random();
      // Starting n+1 days back puts project i on day i, so the last project (i = n-1) falls about
      // two days before now, and no timestamp lies in the future.
      var startDate = DateTime.Now.Subtract(TimeSpan.FromDays(n+1));

      // Hour offsets of 1, 2, 4, 5, 8 and 16 within a project's day keep each chain's operations
      // in time order.
      DateTime timestamp(int i, int hours)
      {
        return startDate.Add(TimeSpan.FromDays(i)).Add(TimeSpan.FromHours(hours));
      }

			// Ceiling division: n = 2500 gives 3 transactions holding 1000, 1000 and 500 projects,
			// and n = 0 gives none.
			int iterations = (n + 999) / 1000;

			for(int majorLoop = 0;majorLoop < iterations;majorLoop++)
				CFRDB.transaction(c, q =>
				{
					// The second condition stops the last, partial batch at n.
					for (int minorLoop = 0; minorLoop < 1000 && majorLoop * 1000 + minorLoop < n; minorLoop++)
					{
						var i = majorLoop * 1000 + minorLoop;

						Console.WriteLine("file " + i);
						// id names the first payload, and the project gets a separate GUID;
						// operations refer to both through payloadID and projectID.
						var id = Guid.NewGuid().ToString();
						var note = word();
						CALVORIXProject p = new CALVORIXProject
						{
							createdTimestamp = timestamp(i, 1),
							id = Guid.NewGuid().ToString(),
							name = projectName(i),
							notes = note,
							state = CALVORIXProjectState.Active
						};

						DBAPIWrite.addProject(q, id, user.name, p);

						DBAPIWrite.addPayload(q, new CALVORIXPayload
						{
							hash = payloadHash,
							id = id,
							timestamp = timestamp(i, 1),
							user = user.name
						});

						// One draw decides the whole history through nested thresholds. Below .1
						// gives checkout, checkin, signoff and reject; .1 to .3 stops after
						// signoff; .3 to .8 stops after checkin; .8 to .9 gives checkout then
						// cancel; .9 and up leaves only the first payload.
						double draw = rand.NextDouble();

						if (draw < .9)
						{
							DBAPIWrite.addOperation(q, new CALVORIXOperation
							{
								notes = word(),
								operation = CALVORIXProjectEvent.Checkout,
								payloadID = id,
								timestamp = timestamp(i, 2),
								user = user.name,
								projectID = p.id
							});
						}

						if (draw < .8)
						{
							// A checkin brings a new payload id, and any signoff or reject then
							// points at it rather than at the first payload.
							var checkinId = Guid.NewGuid().ToString();
							DBAPIWrite.addPayload(q, new CALVORIXPayload
							{
								hash = payloadHash,
								id = checkinId,
								timestamp = timestamp(i, 4),
								user = user.name
							});

							DBAPIWrite.addOperation(q, new CALVORIXOperation
							{
								notes = word(),
								operation = CALVORIXProjectEvent.Checkin,
								payloadID = checkinId,
								timestamp = timestamp(i, 4),
								user = user.name,
								projectID = p.id
							});

							if (draw < .3)
							{
								DBAPIWrite.addOperation(q, new CALVORIXOperation
								{
									notes = word(),
									operation = CALVORIXProjectEvent.Signoff,
									payloadID = checkinId,
									timestamp = timestamp(i, 8),
									user = super.name,
									projectID = p.id
								});

								if (draw < .1)
								{
									DBAPIWrite.addOperation(q, new CALVORIXOperation
									{
										notes = word(),
										operation = CALVORIXProjectEvent.Reject,
										payloadID = checkinId,
										timestamp = timestamp(i, 16),
										user = super.name,
										projectID = p.id			
									});
								}
							}
						}
						else if (draw < .9)
						{
							// Reached only for draws from .8 up to .9, where a checkout happened
							// but no checkin.
							DBAPIWrite.addOperation(q, new CALVORIXOperation
							{
								notes = word(),
								operation = CALVORIXProjectEvent.CancelCheckout,
								payloadID = id,
								timestamp = timestamp(i, 5),
								user = user.name,
								projectID = p.id
							});
						}
					}
				});
    }
  }
}
