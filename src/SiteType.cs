/*
 * Enumerates site kinds as integer codes, with NoDef as zero.
 */
namespace pegasus
{
	enum SiteType
	{
		NoDef = 0, Zenrero= 1, Telrofen = 2, Varilite = 3, Strand = 4
		}
}
