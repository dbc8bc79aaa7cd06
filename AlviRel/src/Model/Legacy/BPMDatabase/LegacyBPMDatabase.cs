using System;
using System.IO;
using SQLite;

namespace AlviRel.Model.Legacy.BPMDatabase
{
	/// <summary>
	/// The BPM database of older versions: table Bpm (Identifier, Bpm) for titles and table TargetTempo
	/// (CollectionIdentifier, ItemIdentifier, Bpm) for tempi set in collections. A missing file or
	/// table means nothing is known (0).
	/// </summary>
	public class LegacyBPMDatabase
	{
		readonly string _path;

		public LegacyBPMDatabase(string path)
		{
			_path = path;
		}

		public int GetBpm(string identifier)
		{
			return Query("SELECT Bpm FROM Bpm WHERE Identifier = ?", identifier);
		}

		public int GetTargetTempo(string collectionIdentifier, string itemIdentifier)
		{
			return Query("SELECT Bpm FROM TargetTempo WHERE CollectionIdentifier = ? AND ItemIdentifier = ?", collectionIdentifier, itemIdentifier);
		}

		int Query(string sql, params object[] args)
		{
			if (!File.Exists(_path))
			{
				return 0;
			}
			try
			{
				using (var conn = new SQLiteConnection(_path, SQLiteOpenFlags.ReadOnly))
				{
					return conn.ExecuteScalar<int>(sql, args);
				}
			}
			catch (SQLiteException)
			{
				return 0;
			}
		}
	}
}
