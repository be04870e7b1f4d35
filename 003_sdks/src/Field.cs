/*
 * Immutable name, numeric id and type code for one field; created only inside this assembly.
 */
namespace CyveLia.Datafeed
{
	public sealed class Field
	{
		public string name { get; }
		public int fid { get; }
		public int type { get; }
        internal Field(string _name, int _fid, int _type)
		{
			name = _name;
			fid = _fid;
			type = _type;
		}
	}
}
