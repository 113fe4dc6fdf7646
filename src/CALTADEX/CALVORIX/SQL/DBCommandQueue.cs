/*
 * Collects commands, built with CFRDB.command against one connection, in call order. commands
 * hands them to the caller to run, and any reports whether any are queued.
 */
using System.Collections.Generic;
using System.Data;

namespace CALTADEX.CALVORIX.SQL
{
  public class DBCommandQueue
  {
    public DBCommandQueue(IDbConnection c)
    {
      _commands = new List<IDbCommand>();
      _c = c;
    }

    public void enqueue(string sql, params IDataParameter[] dbparams)
    {
      _commands.Add(CFRDB.command(_c, sql, dbparams));
    }

    public IEnumerable<IDbCommand> commands => _commands;

    public bool any => _commands.Count > 0;

    private readonly List<IDbCommand> _commands;
    private readonly IDbConnection _c;
  }
}
