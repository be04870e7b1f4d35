/*
 * Loads a field table from field_map.txt, either in a given directory or in an etc folder under
 * the application base directory, and indexes every parsed entry both by name and by numeric id.
 * All parsing happens in the constructor. Afterwards both lookups are read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace CyveLia.Datafeed
{
	public class FieldMap
	{
		private ReadOnlyDictionary<string, Field> mNameToField;
		private ReadOnlyDictionary<int, Field> mFidToField;

        public FieldMap()
            : this(AppDomain.CurrentDomain.BaseDirectory + "etc")
		{
		}

        public FieldMap(string directory)
        {
			// A separator is added only when neither separator form ends the path, so "etc" gains
			// one and a path that already ends in one is left as it is.
			if (!directory.EndsWith($"{Path.DirectorySeparatorChar}") &&
				!directory.EndsWith($"{Path.AltDirectorySeparatorChar}"))
			{
				directory += Path.DirectorySeparatorChar;
			}

			string fieldMapPath = Path.GetFullPath(directory + "field_map.txt");

			if (!File.Exists(fieldMapPath))
			{
				throw new FileNotFoundException($"{fieldMapPath} not found");
			}

			string[] lines = File.ReadAllLines(fieldMapPath);
			var nameToFieldData = new Dictionary<string, Field>();
			var fidToFieldData = new Dictionary<int, Field>();

			foreach (string fieldLine in lines)
			{
				string[] parts = fieldLine.Split(new char[] { ' ' });

				// Lines with fewer than three space-separated parts, blank lines included, are
				// skipped. Parts past the third are ignored.
				if (parts.Length < 3)
				{
					continue;
				}

				var name = parts[0];
				var fid = int.Parse(parts[1]);
				var field = new Field(name,
									  fid,
								     (int)Enum.Parse(typeof(BroadcastFieldTypeEnum), parts[2]));

				// A repeated name or id replaces the earlier entry, so the last line wins.
				nameToFieldData[name] = field;
				fidToFieldData[fid] = field;
			}

			mNameToField = new ReadOnlyDictionary<string, Field>(nameToFieldData);
			mFidToField = new ReadOnlyDictionary<int, Field>(fidToFieldData);
		}

		public Field GetField(int id)
		{
			// An unknown id or name throws KeyNotFoundException from the dictionary indexer.
			return mFidToField[id];
		}

		public Field GetField(string name)
		{
			return mNameToField[name];
		}

		public ReadOnlyDictionary<string, Field>.ValueCollection GetFieldsList()
		{
			return mNameToField.Values;
		}
	}
}
