/*
 * Caches lookup results keyed by field name and search value so a converter can reuse a match
 * instead of resolving it again.
 */
using MqUtilsNET;
using System.Collections.Generic;

namespace RecordImporter
{
  internal class MatchedItem
  {
    public string Field { set; get; }
    public string Search { set; get; }
    public string Match { set; get; }
  }

  internal class DataConverter
  {
    List<MatchedItem> matchedItems = new List<MatchedItem>();

    public bool LookupMatch(string field, string searchVal, ref string match)
    {
      bool success = false;
      // Keys compare with ordinal string equality and a miss leaves match untouched; AddMatch
      // accepts duplicates and Find returns the earliest entry, so a later match for the same key
      // is never returned.
      if (matchedItems.Exists(x => x.Search == searchVal && x.Field == field))
      {
        match = matchedItems.Find(x => x.Search == searchVal && x.Field == field).Match;
        success = true;
      }
      return success;
    }

    public void AddMatch(string field, string searchVal, string match)
    {
      var item = new MatchedItem { Field = field, Search = searchVal, Match = match };
      matchedItems.Add(item);
    }
  }
}
