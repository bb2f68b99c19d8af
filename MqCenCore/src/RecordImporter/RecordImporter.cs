// The namespace of 008_RecordImporter, which 003's DashBoardPreferencesCensus.cs names in a using
// while 008 is not compiled into the library; an empty declaration that stays harmless once 008
// is.
namespace RecordImporter
{
}
