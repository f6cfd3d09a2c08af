/*
 * Builds an in-memory snapshot of quarantine items as pairs of item id and received time, read
 * from an ESE database through the session and table ids held by a QuarDAL, and then orders,
 * filters, deduplicates and pages it. Each Generate overload adds its matches to the shared
 * itemList in one of three ways: by walking a table or index, by seeking a key range on one index,
 * or by intersecting several index ranges with JetIntersectIndexes and following the returned
 * bookmarks. The combined overloads run one search and set its result aside. They then clear
 * itemList, run the owner search and keep only the pairs present in both. Sort, SortByShortId,
 * CheckUnique and Reverse reorder or prune the list in place, and GetPage turns a slice of it back
 * into full item records through QuarDAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

using ESE;

using System.Runtime.InteropServices;

using System.Diagnostics;

namespace SelraNix.ML.Quar
{
  /// <summary>
  /// The snapshot owns only itemList, and every cursor and table it uses belongs to the QuarDAL
  /// passed in. Nothing resets itemList between Generate calls, so calling several overloads on one
  /// instance accumulates their results unless an overload swaps the list itself.
  /// </summary>
  internal class QuarSnapshotDAL : IQuarSnapshot, IDisposable
  {
    /// <summary>
    /// Error code a cursor move or index switch reports when there is no record to stand on; the
    /// Generate overloads treat it as an empty or finished scan rather than a failure.
    /// </summary>
    private const int JET_errNoCurrentRecord = -1603;
    /// <summary>
    /// Seek flag that makes a seek land on the first key strictly greater than the search value;
    /// the Long and DateTime range seeks pass it.
    /// </summary>
    private const uint JET_bitSeekGT = 16;

    private QuarDAL quar;
    /// <summary>
    /// Snapshot contents: each item id paired with the received time read from the item table.
    /// Several methods replace this list with a new instance instead of changing it, so a reference
    /// obtained earlier from GetIDList can go stale.
    /// </summary>
    private List<KeyValuePair<string, DateTime>> itemList;

    /// <summary>
    /// Trace category used by debug, error and warning.
    /// </summary>
    private static string _cat = "Quar";
    public bool RetrieveItemIds
    {
      get { return retrieveItemIds; }
      set { retrieveItemIds = value; }
    }
    /// <summary>
    /// When false, the scans still walk the records but add nothing to the list. The overloads that
    /// combine filters set it back to true and leave it that way.
    /// </summary>
    internal bool retrieveItemIds = true;
    /// <summary>
    /// Page size used by GetPage and Pages; only the constructor and ItemsPerPage set it.
    /// </summary>
    private Int32 itemsPerPage;
    /// <summary>
    /// Starts with an empty list; no database access happens until a Generate overload runs.
    /// </summary>
    internal QuarSnapshotDAL(QuarDAL q, int itemsPerPage)
    {
      this.quar = q;
      this.itemsPerPage = itemsPerPage;
      this.itemList = new List<KeyValuePair<string, DateTime>>();
    }
    /// <summary>
    /// Walks the item table in its current index order, reading every record until the cursor stops
    /// moving. Records whose item id comes back null are skipped.
    /// </summary>
    public void Generate()
    {
      try
      {
        // int.MinValue as the move offset is ESE's move-first, and the +1 used below is move-next.
        int jErr = ESE_Engine.JetMove(quar.sessid, this.quar.qItemProps.tb_ID, int.MinValue, 0);
        while (jErr == (int)JetErrors.JET_errSuccess)
        {
          if (retrieveItemIds)
          {

            string itemid = ESE_Engine.GetColumnString(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemID, 255, true);
            DateTime dtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
            if (itemid != null)
            {
              itemList.Add(new KeyValuePair<string, DateTime>(itemid, dtReceived));
            }
          }
          // A nonzero return, as after the last record, ends the loop without an exception.
          jErr = ESE_Engine.JetMove(quar.sessid, this.quar.qItemProps.tb_ID, +1, 0);
        }
      }
      catch (JetException esE)
      {
        // Only the no-current-record code is absorbed here. Any other ESE failure propagates, and
        // SortByShortId is then not reached.
        if (esE.ErrorCode == JET_errNoCurrentRecord)
        {
        }
        else
          throw;
      }
      debug("items: " + itemList.Count);
      // Orders the whole accumulated list newest first, including pairs left over from earlier
      // calls.
      SortByShortId();
      /*
       * This method will sequentially check the DB for all items 
       * in the quarantine.
       */
    }
    /// <summary>
    /// Switches the item table cursor to the index named idx_ plus indexName, which sets the walk
    /// order, then reads from the cursor's position onward like the parameterless overload.
    /// </summary>
    public void Generate(String indexName)
    {
      debug("Generate[index]: " + indexName);
      try
      {
        int jErr = ESE_Engine.JetSetCurrentIndex2(this.quar.sessid, this.quar.qItemProps.tb_ID, "idx_" + indexName, 0);
        // Returning here skips the trace and SortByShortId, leaving itemList as it was.
        if (jErr == JET_errNoCurrentRecord) //i.e. no items in Q
          return;
        else if (jErr != (int)JetErrors.JET_errSuccess)
        {
          // The no-current-record code has already returned above, so this exception never matches
          // the catch below and always reaches the caller.
          throw new JetException("Failed to set current index " + indexName, jErr);
        }
        while (jErr == (int)JetErrors.JET_errSuccess)
        {
          if (retrieveItemIds)
          {
            string itemid = ESE_Engine.GetColumnString(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemID, 255, true);
            DateTime dtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
            if (itemid != null)
            {
              itemList.Add(new KeyValuePair<string, DateTime>(itemid, dtReceived));
            }
          }

          jErr = ESE_Engine.JetMove(quar.sessid, this.quar.qItemProps.tb_ID, +1, 0);
        }
      }
      catch (JetException esE)
      {
        if (esE.ErrorCode == JET_errNoCurrentRecord)
        {
        }
        else
          throw;
      }
      debug("items: " + itemList.Count);
      SortByShortId();

    }
    /// <summary>
    /// Supported only for Long Types only
    /// </summary>
    /// <param name="indexName"></param>
    /// <param name="f"></param>
    /// <param name="comparefields"></param>
    public void Generate(String indexName, Filter f, CompareFields comparefields)
    {
      // Scans idx_ plus indexName from where the index switch leaves the cursor, keeping records
      // whose column for f.FieldName compares to the integer in f.Value as comparefields asks.
      // Every record is read until the cursor runs out unless the early exit below fires, so
      // GreaterThan and GreaterThanEqual always visit the rest of the index.
      try
      {
        debug("Generate[index/Filter]: " + indexName + " " + f.FieldName );
        int jErr = ESE_Engine.JetSetCurrentIndex2(this.quar.sessid, this.quar.qItemProps.tb_ID, "idx_" + indexName, 0);
        if (jErr == JET_errNoCurrentRecord) //i.e. no items in Q
          return;
        else if (jErr != (int)JetErrors.JET_errSuccess)
        {
          throw new JetException("Failed to set current index " + indexName, jErr);
        }

        // The type check runs after the index switch, so a non-Long field still moves the cursor
        // onto the named index before ArgumentException is thrown.
        int fType = QuarDAL.GetDataTypeForFieldName(f.FieldName);
        if (fType != (int)JetColtyp.Long)
          throw new ArgumentException("Long types Supported Only");

        int colIDFieldName = QuarDAL.GetColumnIDForFieldName(f.FieldName, quar.qItemProps);
        // Int32.Parse throws FormatException or OverflowException for text that is not a 32-bit
        // integer; by then the index has already been switched.
        int val = (int)Int32.Parse(f.Value); //shortId
        int sessid = quar.sessid;
        int tb_ID = quar.qItemProps.tb_ID;
        int _col_itemid = quar.qItemProps.pCol_itemID;
        // IndexType's result is used only by the early-exit test below.
        int idxType = QuarDAL.IndexType(f.FieldName);
        while (jErr == (int)JetErrors.JET_errSuccess)
        {
          // Reads the filter column from the record under the cursor and compares it as a 32-bit
          // integer.
          int colValue = ESE_Engine.GetColumnLong(sessid, tb_ID, colIDFieldName); //colIDFieldName
          bool add = false;

          // A CompareFields value not listed leaves add false, so nothing is added and only the
          // early-exit test can stop the loop early.
          switch (comparefields)
          {
            case CompareFields.Equal:
              if (colValue == val)
                add = true;
              break;
            case CompareFields.LessThan:
              if (colValue < val)
                add = true;
              break;
            case CompareFields.LessThanEqual:
              if (colValue <= val)
                add = true;
              break;
            case CompareFields.GreaterThan:
              if (colValue > val)
                add = true;
              break;
            case CompareFields.GreaterThanEqual:
              if (colValue >= val)
                add = true;
              break;

          }

          if (add)
          {
            if (retrieveItemIds)
            {
              string itemid = ESE_Engine.GetColumnString(sessid, tb_ID, _col_itemid, 255, true);
              DateTime dtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
              if (itemid != null)
              {
                itemList.Add(new KeyValuePair<string, DateTime>(itemid, dtReceived));
              }
            }
          }
          else
          {
            // Early exit applies to comparisons ordered at or below LessThanEqual in
            // CompareFields, once the list holds something and IndexType is positive: the first
            // miss is then taken to mean the matching run is over. Example: val 5, LessThan,
            // column values 1, 3, 7, 9 in index order adds 1 and 3, then 7 misses and the loop
            // stops without reading 9. This method does not clear itemList, so pairs left from an
            // earlier call also satisfy the Count test.
            if (comparefields <= CompareFields.LessThanEqual && itemList.Count > 0 && idxType > 0)
            {
              debug("Out of Range Detected...Skipping");
              break;
            }
          }
          jErr = ESE_Engine.JetMove(sessid, tb_ID, +1, 0);
        }
      }
      catch (JetException esE)
      {
        if (esE.ErrorCode == JET_errNoCurrentRecord)
        {
        }
        else
          throw;
      }
      debug("items: " + itemList.Count);
      SortByShortId();
    }


    /// <summary>
    /// Range search on the index idx_ plus filter.FieldName between filter.Value and filter.Value2,
    /// with both parsed according to the column type QuarDAL reports. The seek helper places the
    /// cursor at the lower bound and the SeekItemEnd helper bounds the scan at the upper value.
    /// JetMove then steps until it stops returning 0.
    /// </summary>
    public void Generate(Filter filter)
    {
      debug("Generate[Filter]: " + filter.FieldName);
      debug("Value: " + filter.Value + " " + filter.Value2);
      int colDataType = QuarDAL.GetDataTypeForFieldName(filter.FieldName);
      int errCode = 0;

      int __sessid = quar.sessid;
      int __tb_ID = quar.qItemProps.tb_ID;
      int __colid = quar.qItemProps.pCol_itemID; //itemid
      // The itemuser field is indexed on the owners table, so the scan cursor and the id column
      // switch to that table. Received times still live on the item table and are fetched for each
      // hit below.
      if (filter.FieldName == "itemuser")
      {
        __tb_ID = quar.qItemOwners.tb_ID;
        __colid = quar.qItemOwners.pCol_itemID; //itemid
      }

      try
      {
        switch (colDataType)
        {
          case (int)JetColtyp.Long:
            debug("Seeking Long 161");
            Int32 minLong = Int32.Parse(filter.Value);
            Int32 maxLong = Int32.Parse(filter.Value2);
            // Equal bounds use a plain seek so the key itself can match, while different bounds
            // add JET_bitSeekGT and exclude the lower value. Example: Value 10 with Value2 10
            // seeks key 10; Value 10 with Value2 20 starts at the first key above 10.
            if (minLong == maxLong)
              errCode = ESE_Engine.SeekItemInt(__sessid, __tb_ID, "idx_" + filter.FieldName, minLong);
            else
            {
              errCode = ESE_Engine.SeekItemInt(__sessid, __tb_ID, "idx_" + filter.FieldName, (int)minLong, JET_bitSeekGT);
            }
            // The range end is only set when the seek found a start; otherwise errCode stays
            // nonzero and the loop is skipped.
            if (errCode == 0)
            {
              errCode = ESE_Engine.SeekItemEndInt(__sessid, __tb_ID, maxLong);
            }
            while (errCode == 0)
            {
              if (retrieveItemIds)
              {
                string slongid = ESE_Engine.GetColumnString(__sessid, __tb_ID, __colid, 255, true);
                DateTime longdtReceived = DateTime.MinValue;

                // For owner hits the item table cursor is moved by a separate seek on idx_itemid.
                // In the other case __tb_ID is the item table itself and already sits on the hit,
                // and seeking there would reposition the scanning cursor. If the id is not found,
                // the time stays DateTime.MinValue.
                if (filter.FieldName == "itemuser")
                {
                  int ierrCode = ESE_Engine.SeekItemString(__sessid, this.quar.qItemProps.tb_ID, "idx_itemid", (string)slongid);
                  if (ierrCode == 0)
                    longdtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }
                else
                {
                  longdtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }
                if (slongid != null)
                {
                  itemList.Add(new KeyValuePair<string, DateTime>(slongid, longdtReceived));
                }
              }
              // Steps within the range set above; a nonzero code at the range end finishes this
              // case.
              errCode = ESE_Engine.JetMove(__sessid, __tb_ID, +1, 0);
            }
            break;
          // Text ranges seek without JET_bitSeekGT and have no equal-bounds branch, so the lower
          // string goes to the helper's default seek.
          case (int)JetColtyp.Text:
            debug("Seeking Text ANSI");
            string minText = filter.Value;
            string maxText = filter.Value2;
            errCode = ESE_Engine.SeekItemString(__sessid, __tb_ID, "idx_" + filter.FieldName, minText);
            if (errCode == 0)
            {
              errCode = ESE_Engine.SeekItemEndString(__sessid, __tb_ID, maxText);
            }
            while (errCode == 0)
            {
              if (retrieveItemIds)
              {
                string stextid = ESE_Engine.GetColumnString(__sessid, __tb_ID, __colid, 255, true);
                DateTime textdtReceived = DateTime.MinValue;

                if (filter.FieldName == "itemuser")
                {
                  int ierrCode = ESE_Engine.SeekItemString(__sessid, this.quar.qItemProps.tb_ID, "idx_itemid", (string)stextid);
                  if (ierrCode == 0)
                    textdtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }
                else
                {
                  textdtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }

                if (stextid != null)
                {
                  itemList.Add(new KeyValuePair<string, DateTime>(stextid, textdtReceived));
                }
              }
              errCode = ESE_Engine.JetMove(__sessid, __tb_ID, +1, 0);
            }
            break;
          // Same flow as the ANSI case but through the wide-string seek helpers; the owner lookup
          // on idx_itemid still uses SeekItemString.
          case (int)JetColtyp.Text2:
            debug("Seeking Text UNICODE");
            String strMin = filter.Value;
            String strMax = filter.Value2;
            errCode = ESE_Engine.SeekItemStringW(__sessid, __tb_ID, "idx_" + filter.FieldName, strMin);
            if (errCode == 0)
            {
              errCode = ESE_Engine.SeekItemEndStringW(__sessid, __tb_ID, strMax);
            }
            while (errCode == 0)
            {
              if (retrieveItemIds)
              {
                string itemidW = ESE_Engine.GetColumnString(__sessid, __tb_ID, __colid, 255, true);
                DateTime dtStrReceived = DateTime.MinValue;

                if (filter.FieldName == "itemuser")
                {
                  int ierrCode = ESE_Engine.SeekItemString(__sessid, this.quar.qItemProps.tb_ID, "idx_itemid", (string)itemidW);
                  if (ierrCode == 0)
                    dtStrReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }
                else
                {
                  dtStrReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }
                if (itemidW != null)
                {
                  itemList.Add(new KeyValuePair<string, DateTime>(itemidW, dtStrReceived));
                }
              }

              errCode = ESE_Engine.JetMove(__sessid, __tb_ID, +1, 0);
            }
            break;
          case (int)JetColtyp.LongDateTime:
            debug("Seeking DateTime");
            // DateTime.Parse reads both bounds in the current culture.
            DateTime minDate = DateTime.Parse(filter.Value);
            DateTime maxDate = DateTime.Parse(filter.Value2);
            // The lower bound always carries JET_bitSeekGT here; unlike the Long case there is no
            // separate branch for equal bounds.
            errCode = ESE_Engine.SeekItemDateTime(__sessid, __tb_ID, "idx_" + filter.FieldName, minDate, JET_bitSeekGT);
            if (errCode == 0)
            {
              errCode = ESE_Engine.SeekItemEndDateTime(__sessid, __tb_ID, maxDate);
            }
            while (errCode == 0)
            {
              if (retrieveItemIds)
              {
                string itemidDate = ESE_Engine.GetColumnString(__sessid, __tb_ID, __colid, 255, true);
                DateTime dtDateReceived = DateTime.MinValue;

                if (filter.FieldName == "itemuser")
                {
                  int ierrCode = ESE_Engine.SeekItemString(__sessid, this.quar.qItemProps.tb_ID, "idx_itemid", (string)itemidDate);
                  if (ierrCode == 0)
                    dtDateReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }
                else
                {
                  dtDateReceived = ESE_Engine.GetColumnDateTime(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemDTReceived);
                }
                if (itemidDate != null)
                {
                  itemList.Add(new KeyValuePair<string, DateTime>(itemidDate, dtDateReceived));
                }
              }
              errCode = ESE_Engine.JetMove(__sessid, __tb_ID, +1, 0);
            }
            break;
          default:
            // The catch below only handles JetException, so this exception reaches the caller.
            throw new ApplicationException("Failed to identify Column Data Type");
        }

        debug("items: " + itemList.Count);
        SortByShortId();
      }
      catch (JetException esE)
      {
        // SearchIssue failures are logged as a warning and swallowed. Because SortByShortId sits
        // inside the try, the list is then left in scan order.
        if (esE.SearchIssue)
        {
          warning("No Records Found");
        }
        else
          throw;
      }
    }

    /// <summary>
    /// 1: arbit [8 Fields 1 IndexRange] + 1 [Userfilter] + 1 IndexRange (as ANDW) + Sorted by ShortId + Unique 
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="userFilter"></param>
    public void Generate(Filter filter, Filter userFilter)
    {
      // AND of one non-owner range with one owner range. It runs the range search and, only if
      // that found something, runs the owner search and keeps the pairs present in both lists.
      try
      {

        if (filter.FieldName == "itemuser")
          throw new ArgumentException("Filter not valid.");

        if (userFilter == null)
          throw new ArgumentException("No User Filter");
        if (userFilter.FieldName != "itemuser")
          throw new ArgumentException("User Filter not valid.");


        debug("Generate [Filter&UserFilter]");
        // Forced on because the intersection needs ids from both searches; the setting stays true
        // afterwards.
        this.retrieveItemIds = true;

        // Appends to whatever itemList already held, so earlier contents join the non-owner side
        // of the intersection.
        Generate(filter);


        if (userFilter != null)
        {
          // With no non-owner hits, the owner search is skipped and the empty list stands.
          if (itemList.Count > 0)
          {
            List<KeyValuePair<string, DateTime>> _itemListnonUser = new List<KeyValuePair<string, DateTime>>(itemList);
            itemList = new List<KeyValuePair<string, DateTime>>();
            Generate(userFilter);
            List<KeyValuePair<string, DateTime>> _itemListonUser = new List<KeyValuePair<string, DateTime>>(itemList);
            itemList = new List<KeyValuePair<string, DateTime>>();

            // Intersect compares whole pairs, so an id matches only if its received time is the
            // same on both sides. An owner hit whose item lookup failed carries DateTime.MinValue
            // and drops out. The result keeps the owner-side order with duplicates removed.
            var itemIntersectList = _itemListonUser.Intersect(_itemListnonUser);

            itemList.AddRange(itemIntersectList);

            _itemListonUser.Clear();
            _itemListnonUser.Clear();
            // Deduplicates with QuarItemsConditionComparer after its own sort; SortByShortId after
            // the catch reorders the result once more.
            CheckUnique();
          }
        }
      }
      catch (JetException esE)
      {
        if (esE.ErrorCode == JET_errNoCurrentRecord)
        {
        }
        else
          throw;
      }
      // Runs whether or not a swallowed exception ended the try early.
      SortByShortId();
      debug("Generate [Filter&UserFilter] OK.." + itemList.Count);

    }

    /// <summary>
    /// This API shall not support a general concept of ANDW & ANDO.
    /// It would support multiple filters sent as an array ANDed together
    /// And then do an OR with an array of user filters.
    /// 
    /// For OR you should use the existing interface
    /// 
    /// 1: More than 1 [Generic Fields not itemuser] + 1 IndexRange (as ANDW) + Sorted by ShortId + Unique 
    /// 2: OnUser Complied are the Set of OR=ed UserFilters
    /// 3: @Each Generic - Set 2 - intersect & unique
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="userFilter"></param>
    public void Generate(Filter[] filters, Filter userFilter)
    {
      // AND of several non-owner ranges done inside ESE. Each filter gets its own duplicate cursor
      // limited to its range. JetIntersectIndexes then returns a temporary table of bookmarks for
      // records found in every range, and each bookmark is followed on the item table to read the
      // id and time. An optional owner filter is then intersected in memory, as in the
      // single-filter overload but without CheckUnique.
      debug("Generate[Filters]: " + filters.Length);
      // One range entry per filter, filled in the same order as the filters.
      ESE_Engine.JET_INDEXRANGE[] indexRange = new ESE_Engine.JET_INDEXRANGE[filters.Length];

      int index = 0;
      Int32 err = 0;
      List<Int32> tblids = new List<Int32>();
      retrieveItemIds = true;
      try
      {
        //Step 1: Add Index Ranges for each filter & create table and add to list of table ids.
        foreach (Filter filter in filters)
        {
          debug(filter.FieldName);
          if (filter.FieldName == "itemuser")
            throw new System.ArgumentException("itemuser cannot be member of filters");

          Int32 fType = QuarDAL.GetDataTypeForFieldName(filter.FieldName);
          int tableid = 0;
          switch (fType)
          {
            case (int)JetColtyp.Long:
              Int32 minLong = Int32.Parse(filter.Value);
              Int32 maxLong = Int32.Parse(filter.Value2);
              debug("  Value1: " + minLong.ToString() + " Value2: " + maxLong.ToString());
              // DupCursorMKAndSeek hands back a new cursor id in tableid. These ids are collected
              // in tblids so they can be closed after the intersection.
              err = ESE_Engine.DupCursorMKAndSeek(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, minLong, maxLong, out tableid);
              if (err != 0)
                throw new JetException("SeekRange Long ", err);
              break;
            case (int)JetColtyp.LongDateTime:
              DateTime minDate = DateTime.Parse(filter.Value);
              DateTime maxDate = DateTime.Parse(filter.Value2);
              debug("  Value1: " + minDate.ToString() + " Value2: " + maxDate.ToString());
              err = ESE_Engine.DupCursorMKAndSeek(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, minDate, maxDate, out tableid);
              if (err != 0)
                throw new JetException("SeekRange DateTime ", err);
              break;
            case (int)JetColtyp.Text:
              debug("  Value1: " + filter.Value + " Value2: " + filter.Value2);
              err = ESE_Engine.DupCursorMKAndSeek(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, filter.Value, filter.Value2, out tableid);
              if (err != 0)
                throw new JetException("SeekRange String", err);
              break;
            case (int)JetColtyp.Text2:
              debug("  Value1: " + filter.Value + " Value2: " + filter.Value2);
              err = ESE_Engine.DupCursorMKAndSeekW(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, filter.Value, filter.Value2, out tableid);
              if (err != 0)
                throw new JetException("SeekRange StringW", err);
              break;

            default:
              throw new ApplicationException("Failed to identify Column Data Type");
          }
          tblids.Add(tableid);
          indexRange[index] = new ESE_Engine.JET_INDEXRANGE();
          // cbStruct must hold the marshalled size of the struct for the native call.
          indexRange[index].cbStruct = Marshal.SizeOf(indexRange[index]);
          indexRange[index].tableid = tableid;
          indexRange[index].grbit = (uint)JetIndexRange.JET_bitRecordInIndex;
          index++;
        }
        // At least two filters are required, since a single range has nothing to intersect with.
        if (tblids.Count <= 1)
          throw new System.ArgumentException("Invalid Filters Supplied");
        //Step 2: Perform Index Intersections and obtain Record Sets
        ESE_Engine.JET_RECORDLIST recordlist = new ESE_Engine.JET_RECORDLIST();
        recordlist.cbStruct = Marshal.SizeOf(recordlist);
        // On success, recordlist.tableid is a temporary table holding one bookmark per record
        // found in every range, and cRecord holds their count.
        err = ESE_Engine.JetIntersectIndexes(quar.sessid, indexRange, indexRange.Length, ref recordlist, 0);

        if (err != 0)
          throw new JetException("JetIntersectIndexes", err);
        debug("Records: " + recordlist.cRecord);

        // Move-first on the temporary record list; an empty intersection returns nonzero at once
        // and the loop does not run.
        err = ESE_Engine.JetMove(quar.sessid, recordlist.tableid, Int32.MinValue, 0);
        while (err == 0)
        {
          int outSize = 0;
          // GetColumnVoid returns the bookmark in unmanaged memory, and this loop frees it with
          // Marshal.FreeHGlobal once the cursor has moved.
          IntPtr bookmark = ESE_Engine.GetColumnVoid(quar.sessid, recordlist.tableid, recordlist.columnidBookmark, out outSize);
          // Positions the item table cursor on the bookmarked record so the id and time come from
          // the item table's own columns.
          err = ESE_Engine.JetGotoBookmark(quar.sessid, quar.qItemProps.tb_ID, bookmark, outSize);

          if (err != (int)JetErrors.JET_errSuccess)
            throw new JetException("JetGotoBookmark", err);
          Marshal.FreeHGlobal(bookmark);
          string longid = ESE_Engine.GetColumnString(quar.sessid, quar.qItemProps.tb_ID, quar.qItemProps.pCol_itemID, 255, true);
          DateTime longdtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, quar.qItemProps.tb_ID, quar.qItemProps.pCol_itemDTReceived);
          if (longid != null)
          {
            itemList.Add(new KeyValuePair<string, DateTime>(longid, longdtReceived));
          }
          err = ESE_Engine.JetMove(quar.sessid, recordlist.tableid, +1, 0);
        }
        //Close the Tables that were opened by calling DupCursorMKandSeek the number of times
        //as the number of tables opened.
        foreach (Int32 tableid in tblids)
        {
          // Close failures are only traced, so the remaining cursors still get closed and the
          // method goes on.
          err = ESE_Engine.JetCloseTable(quar.sessid, tableid);
          if (err != 0)
            error(ESE_Engine.JetErrorMessage(err));
        }

        // The temporary record list is closed separately from the duplicate cursors.
        err = ESE_Engine.JetCloseTable(quar.sessid, recordlist.tableid);
        if (err != 0)
          error(ESE_Engine.JetErrorMessage(err));

        if (userFilter != null)
        {
          // itemList is reset before the empty check; if the copied list is empty, the owner
          // search is skipped and itemList stays the new empty list.
          List<KeyValuePair<string, DateTime>> _itemListnonUser = new List<KeyValuePair<string, DateTime>>(itemList);
          itemList = new List<KeyValuePair<string, DateTime>>();
          if (_itemListnonUser.Count > 0)
          {
            // userFilter is passed as is; this overload does not check that its field is itemuser.
            Generate(userFilter);
            List<KeyValuePair<string, DateTime>> _itemListonUser = new List<KeyValuePair<string, DateTime>>(itemList);
            itemList = new List<KeyValuePair<string, DateTime>>();

            // Same whole-pair intersection as the single-filter overload; no CheckUnique follows,
            // though Intersect already yields distinct pairs.
            var itemIntersectList = _itemListonUser.Intersect(_itemListnonUser);

            itemList.AddRange(itemIntersectList);

            _itemListonUser.Clear();
            _itemListnonUser.Clear();
          }
        }
        debug("items: " + itemList.Count);
        SortByShortId();
      }
      catch (JetException esE)
      {
        // A search issue from any step ends the method with a warning and the list as it stood at
        // that point.
        if (esE.SearchIssue)
        {
          warning("No Records Found");
        }
        else
          throw;
      }
    }


    /// <summary>
    /// 1: arbit [UserFilters] will be ORed together - SortedOnShortId - Unique will combine results [intersection]
    /// 
    /// UserFilters[0] = Incoming
    /// UserFilters[1] = Quarantine
    /// etc..
    /// 
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="userFilter"></param>
    public void Generate(Filter[] userFilters)
    {
      // OR of owner filters. The first filter's hits form the list, and each further filter's hits
      // go into a fresh list with the earlier hits appended after them. CheckUnique then drops
      // repeats. Example: filters hitting ids 1, 2 and 2, 3 give the second filter's 2 and 3
      // followed by 1 and 2, which dedupes to three ids.
      try
      {
        debug("Generate[UserFilters]: " + userFilters.Length);

        // userFilters must hold at least one element, because index 0 is read before any other
        // check.
        if (userFilters[0].FieldName != "itemuser")
          throw new ArgumentException("Filter FieldName is not itemuser");


        this.retrieveItemIds = true;
        // Appends to the existing list, so earlier contents are part of the union.
        Generate(userFilters[0]);

        for (int i = 1; i < userFilters.Length; i++)
        {
          Filter userFilter = userFilters[i];
          // A non-owner filter later in the array throws after earlier filters have already filled
          // itemList.
          if (userFilter.FieldName != "itemuser")
            throw new ArgumentException("Filter FieldName is not itemuser");

          List<KeyValuePair<string, DateTime>> temp = itemList;
          itemList = new List<KeyValuePair<string, DateTime>>();
          Generate(userFilter);
          itemList.AddRange(temp);
        }

        //Remove Duplicates
        CheckUnique();

      }
      catch (JetException esE)
      {
        if (esE.ErrorCode == JET_errNoCurrentRecord)
        {
        }
        else
          throw;
      }
      debug("items: " + itemList.Count);
      SortByShortId();

    }
    /// <summary>
    /// 1: More than 1 [8 Fields 1 IndexRange) + 1 [UserFilters and will be ORed before ANDEd with base filters
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="userFilter"></param>
    public void Generate(Filter[] filters, Filter[] userFilters)
    {
      // Same ESE index intersection as Generate(Filter[], Filter), except that the owner side is
      // the OR of userFilters built by Generate(Filter[]). CheckUnique runs whenever userFilters
      // is non-empty.
      debug("Generate[Filters]: " + filters.Length);
      ESE_Engine.JET_INDEXRANGE[] indexRange = new ESE_Engine.JET_INDEXRANGE[filters.Length];

      int index = 0;
      Int32 err = 0;
      List<Int32> tblids = new List<Int32>();
      retrieveItemIds = true;
      try
      {
        //Step 1: Add Index Ranges for each filter & create table and add to list of table ids.
        foreach (Filter filter in filters)
        {
          debug(filter.FieldName);
          if (filter.FieldName == "itemuser")
            throw new System.ArgumentException("itemuser cannot be member of filters");

          Int32 fType = QuarDAL.GetDataTypeForFieldName(filter.FieldName);
          int tableid = 0;
          switch (fType)
          {
            case (int)JetColtyp.Long:
              Int32 minLong = Int32.Parse(filter.Value);
              Int32 maxLong = Int32.Parse(filter.Value2);
              debug("  Value1: " + minLong.ToString() + " Value2: " + maxLong.ToString());
              err = ESE_Engine.DupCursorMKAndSeek(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, minLong, maxLong, out tableid);
              if (err != 0)
                throw new JetException("SeekRange Long ", err);
              break;
            case (int)JetColtyp.LongDateTime:
              DateTime minDate = DateTime.Parse(filter.Value);
              DateTime maxDate = DateTime.Parse(filter.Value2);
              debug("  Value1: " + minDate.ToString() + " Value2: " + maxDate.ToString());
              err = ESE_Engine.DupCursorMKAndSeek(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, minDate, maxDate, out tableid);
              if (err != 0)
                throw new JetException("SeekRange DateTime ", err);
              break;
            case (int)JetColtyp.Text:
              debug("  Value1: " + filter.Value + " Value2: " + filter.Value2);
              err = ESE_Engine.DupCursorMKAndSeek(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, filter.Value, filter.Value2, out tableid);
              if (err != 0)
                throw new JetException("SeekRange String", err);
              break;
            case (int)JetColtyp.Text2:
              debug("  Value1: " + filter.Value + " Value2: " + filter.Value2);
              err = ESE_Engine.DupCursorMKAndSeekW(quar.sessid, quar.qItemProps.tb_ID, "idx_" + filter.FieldName, filter.Value, filter.Value2, out tableid);
              if (err != 0)
                throw new JetException("SeekRange StringW", err);
              break;

            default:
              throw new ApplicationException("Failed to identify Column Data Type");
          }
          tblids.Add(tableid);
          indexRange[index] = new ESE_Engine.JET_INDEXRANGE();
          indexRange[index].cbStruct = Marshal.SizeOf(indexRange[index]);
          indexRange[index].tableid = tableid;
          indexRange[index].grbit = (uint)JetIndexRange.JET_bitRecordInIndex;
          index++;
        }
        if (tblids.Count <= 1)
          throw new System.ArgumentException("Invalid Filters Supplied");

        //Step 2: Perform Index Intersections and obtain Record Sets
        ESE_Engine.JET_RECORDLIST recordlist = new ESE_Engine.JET_RECORDLIST();
        recordlist.cbStruct = Marshal.SizeOf(recordlist);
        err = ESE_Engine.JetIntersectIndexes(quar.sessid, indexRange, indexRange.Length, ref recordlist, 0);

        if (err != 0)
          throw new JetException("JetIntersectIndexes", err);
        debug("Records: " + recordlist.cRecord);

        err = ESE_Engine.JetMove(quar.sessid, recordlist.tableid, Int32.MinValue, 0);
        while (err == 0)
        {
          int outSize = 0;
          IntPtr bookmark = ESE_Engine.GetColumnVoid(quar.sessid, recordlist.tableid, recordlist.columnidBookmark, out outSize);
          err = ESE_Engine.JetGotoBookmark(quar.sessid, quar.qItemProps.tb_ID, bookmark, outSize);

          if (err != (int)JetErrors.JET_errSuccess)
            throw new JetException("JetGotoBookmark", err);

          Marshal.FreeHGlobal(bookmark);

          string longid = ESE_Engine.GetColumnString(quar.sessid, quar.qItemProps.tb_ID, quar.qItemProps.pCol_itemID, 255, true);
          DateTime longdtReceived = ESE_Engine.GetColumnDateTime(quar.sessid, quar.qItemProps.tb_ID, quar.qItemProps.pCol_itemDTReceived);
          if (longid != null)
          {
            itemList.Add(new KeyValuePair<string, DateTime>(longid, longdtReceived));
          }
          err = ESE_Engine.JetMove(quar.sessid, recordlist.tableid, +1, 0);
        }

        //Close the Tables that were opened by calling DupCursorMKandSeek the number of times
        //as the number of tables opened.
        foreach (Int32 tableid in tblids)
        {
          err = ESE_Engine.JetCloseTable(quar.sessid, tableid);
          if (err != 0)
            error(ESE_Engine.JetErrorMessage(err));
        }

        err = ESE_Engine.JetCloseTable(quar.sessid, recordlist.tableid);
        if (err != 0)
          error(ESE_Engine.JetErrorMessage(err));

        // A null or empty userFilters leaves the intersected range hits as the result, still
        // ordered by SortByShortId below.
        if (userFilters != null)
        {
          if (userFilters.Length > 0)
          {
            List<KeyValuePair<string, DateTime>> _itemListnonUser = new List<KeyValuePair<string, DateTime>>(itemList);
            itemList = new List<KeyValuePair<string, DateTime>>();
            if (_itemListnonUser.Count > 0)
            {
              // Generate(Filter[]) throws ArgumentException unless userFilters[0] is itemuser.
              // Because that exception is not caught, the snapshot is left with the new empty
              // itemList.
              Generate(userFilters);
              List<KeyValuePair<string, DateTime>> _itemListonUser = new List<KeyValuePair<string, DateTime>>(itemList);
              itemList = new List<KeyValuePair<string, DateTime>>();

              var itemIntersectList = _itemListonUser.Intersect(_itemListnonUser);

              itemList.AddRange(itemIntersectList);

              _itemListonUser.Clear();
              _itemListnonUser.Clear();
            }
            // Runs even when the range search found nothing, in which case it works on an empty
            // list.
            CheckUnique();
          }
        }
        debug("items: " + itemList.Count);
        SortByShortId();
      }
      catch (JetException esE)
      {
        if (esE.SearchIssue)
        {
          warning("No Records Found");
        }
        else
          throw;
      }
    }
    /// <summary>
    /// 1: arbit [8 Fields 1 IndexRange] + 1 [UserFilters] + 1 IndexRange (as ANDW) + Sorted by ShortId + Unique 
    /// </summary>
    /// <param name="filter"></param>
    /// <param name="userFilter"></param>
    public void Generate(Filter filter, Filter[] userFilters)
    {
      // AND of one non-owner range with the OR of several owner filters: the range hits are
      // intersected with the union built by Generate(Filter[]) and then deduplicated.
      try
      {

        if (filter.FieldName == "itemuser")
          throw new ArgumentException("Filter not valid.");

        // A null array is rejected. An empty array passes and leaves the range hits as the result,
        // since the intersection block is skipped.
        if (userFilters == null)
          throw new ArgumentException("No User Filter");


        debug("Generate [Filter&UserFilter[]]");
        this.retrieveItemIds = true;

        Generate(filter);


        if (userFilters != null)
        {
          if (userFilters.Length > 0)
          {
            List<KeyValuePair<string, DateTime>> _itemListnonUser = new List<KeyValuePair<string, DateTime>>(itemList);
            itemList = new List<KeyValuePair<string, DateTime>>();
            if (_itemListnonUser.Count > 0)
            {
              Generate(userFilters);
              List<KeyValuePair<string, DateTime>> _itemListonUser = new List<KeyValuePair<string, DateTime>>(itemList);
              itemList = new List<KeyValuePair<string, DateTime>>();

              var itemIntersectList = _itemListonUser.Intersect(_itemListnonUser);

              itemList.AddRange(itemIntersectList);

              _itemListonUser.Clear();
              _itemListnonUser.Clear();
            }
            CheckUnique();
          }
        }
      }
      catch (JetException esE)
      {
        if (esE.ErrorCode == JET_errNoCurrentRecord)
        {
        }
        else
          throw;
      }
      SortByShortId();
      debug("Generate [Filter&UserFilter[]] OK.." + itemList.Count);

    }

    /// <summary>
    /// Reads the named column for every listed item, sorts by those values and puts itemList in
    /// that order; items no longer in the item table drop out.
    /// </summary>
    public void Sort(string columnName)
    {
      try
      {
        debug("Sort Started");
        int dataT = QuarDAL.GetDataTypeForFieldName(columnName);
        debug("Datatype is: " + dataT);
        int colIDFieldName = QuarDAL.GetColumnIDForFieldName(columnName, this.quar.qItemProps);
        debug("Column Id is: " + colIDFieldName);
        int SortErrCode = 0;

        int sessid2 = this.quar.sessid;
        int _tb_ID2 = this.quar.qItemProps.tb_ID;
        int _col_itemid2 = this.quar.qItemProps.pCol_itemID;
        List<SortType> itemListSortType = new List<SortType>();
        foreach (KeyValuePair<string, DateTime> items in this.itemList)
        {
          string itemID = items.Key;
          // Only a 0 result goes on to read the column; the code tested next and any other nonzero
          // code leave the item out of the sorted list.
          SortErrCode = ESE_Engine.SeekItemString(sessid2, _tb_ID2, "idx_itemid", (string)itemID);
          if (SortErrCode == -1601)
            continue;
          if (SortErrCode == 0)
          {
            try
            {
              // The column value is boxed in SortType so one comparer can handle every supported
              // type.
              switch (dataT)
              {
                case (int)JetColtyp.Long:
                  int longData = ESE_Engine.GetColumnLong(sessid2, _tb_ID2, colIDFieldName);
                  itemListSortType.Add(new SortType(itemID, longData));
                  break;
                case (int)JetColtyp.Text:
                  string stringData = ESE_Engine.GetColumnString(sessid2, _tb_ID2, colIDFieldName, 255);
                  itemListSortType.Add(new SortType(itemID, stringData));
                  break;
                case (int)JetColtyp.Text2:
                  string stringWData = ESE_Engine.GetColumnStringW(sessid2, _tb_ID2, colIDFieldName, 255);
                  itemListSortType.Add(new SortType(itemID, stringWData));
                  break;
                case (int)JetColtyp.LongDateTime:
                  DateTime dt = ESE_Engine.GetColumnDateTime(sessid2, _tb_ID2, colIDFieldName);
                  itemListSortType.Add(new SortType(itemID, dt));
                  break;
                default:
                  throw new ApplicationException("Failed to identify Column Data Type");
              }
            }
            catch (JetException esE)
            {
              // A search failure while reading the column drops that item with a warning; other
              // JetExceptions go to the outer catch, which logs and rethrows.
              if (esE.SearchIssue)
              {
                warning("No Records Found");
              }
              else
                throw;
            }
          }
        }

        debug("Built temp list in memory, starting sort.");
        // Convert.ToByte throws OverflowException for a type code outside 0 to 255; the outer
        // catch logs and rethrows it.
        SortTypeSorter sorter = new SortTypeSorter(Convert.ToByte(dataT));
        debug("Sorter Created");

        itemListSortType.Sort(sorter);
        // Rebuilds itemList by taking, for each sorted id, the first pair with that key in the old
        // list. The lookup is quadratic in the item count, and pairs sharing an id all become
        // copies of the first one. Example: an old list A, B, C, where B is gone from the table
        // and C sorts first, becomes C, A.
        this.itemList = itemListSortType.Select(s => this.itemList.First(i => i.Key == s.ItemID)).ToList();
        debug("Sort Completed");

      }
      catch (Exception e)
      {
        // Every failure, including the unsupported-type ApplicationException, is traced with its
        // stack and rethrown unchanged.
        error(e.ToString());
        throw;
      }
    }

    /// <summary>
    /// Orders by the DateTime in each pair, newest first, by comparing the second argument's time
    /// to the first's. Example: a pair received later sorts ahead of one received earlier.
    /// List.Sort is not stable, so pairs with equal times may swap places.
    /// </summary>
    public void SortByShortId()
    {
      debug("SortByShortId...");

      itemList.Sort(delegate(KeyValuePair<string, DateTime> firstPair, KeyValuePair<string, DateTime> nextPair)
      {
        return nextPair.Value.CompareTo(firstPair.Value);
      }
      );
      debug("SortByShortId...ok");
    }

    /// <summary>
    /// Traces the short id, item id and module of whatever record the item table cursor is on; it
    /// reads the current row and moves nothing.
    /// </summary>
    private void PrintMinimal()
    {
      int shortID = ESE_Engine.GetColumnLong(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemIdShort);
      string itemid = ESE_Engine.GetColumnString(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemID, 255);
      int module = ESE_Engine.GetColumnLong(quar.sessid, this.quar.qItemProps.tb_ID, this.quar.qItemProps.pCol_itemModule);
      debug(String.Concat(new object[] { shortID, " - ", itemid, " ", module }));
    }
    /// <summary>
    /// Pages are numbered from 1, and the requested page must start inside the list. Example: with
    /// 25 items at 10 per page, page 3 covers rows 20 to 24, while page 4 starts at row 30 and
    /// throws ApplicationException. Each row costs a full record fetch through
    /// QuarDAL.GetQuarItemProps.
    /// </summary>
    public QuarItemProps[] GetPage(Int32 pageNumber)
    {
      debug("GetPage: " + pageNumber);
      Int32 startingrow = (pageNumber - 1) * itemsPerPage;
      if (startingrow >= this.itemList.Count)
        throw new ApplicationException("Page Not Found");
      List<QuarItemProps> allitems = new List<QuarItemProps>();
      for (Int32 i = startingrow; i < startingrow + itemsPerPage && i < this.itemList.Count; i++)
      {
        string itemid = this.itemList[i].Key;
        QuarItemProps qitem;
        // Null ids add nothing, so a page can hold fewer entries than its row span.
        if (itemid != null)
        {
          qitem = this.quar.GetQuarItemProps(itemid);
          allitems.Add(qitem);
        }
      }
      debug("GetPage...OK");
      return allitems.ToArray<QuarItemProps>();
    }
    public int Pages
    {
      // Rounds up so a partial last page counts: 25 items at 10 per page gives 3.
      get { return (int)System.Math.Ceiling((double)itemList.Count / ((double)itemsPerPage)); }
    }

    public int ItemsPerPage
    {
      get { return this.itemsPerPage; }
      // Changing the page size changes which rows GetPage and Pages assign to each page number but
      // leaves itemList alone.
      set { itemsPerPage = value; }
    }

    public int TotalItems
    {
      // Counts pairs as held, including any duplicates not yet removed by CheckUnique.
      get { return itemList.Count; }
    }


    /// <summary>
    /// Sorts newest first, then removes pairs that QuarItemsConditionComparer treats as equal.
    /// Because the sort comes first, which of several equal pairs survives follows the time order,
    /// and the result stays sorted.
    /// </summary>
    public void CheckUnique()
    {
      debug("Check Unique");
      SortByShortId();

      QuarItemsConditionComparer comp = new QuarItemsConditionComparer();
      this.itemList = itemList.Distinct(comp).ToList<KeyValuePair<string, DateTime>>();

      debug("Check Unique..OK "+ itemList.Count);
    }

    /// <summary>
    /// Constructs a snapshot from various ItemIDs
    /// </summary>
    /// <param name="itemIDs"></param>
    public void AddPredefinedItems(List<KeyValuePair<string, DateTime>> itemIDs)
    {
      // Appends the pairs as given, with no sort, dedupe or database check; call CheckUnique or
      // SortByShortId afterwards if order or uniqueness matters.
      debug("Constructing Snapshot from Items");
      this.itemList.AddRange(itemIDs);
    }
    //Send back the List of ItemIDs

    public List<KeyValuePair<string, DateTime>> GetIDList()
    {
      // Returns the live list, not a copy. Changes made by the caller show up in the snapshot
      // until a method swaps itemList for a new list.
      return itemList;
    }

    public void Reverse()
    {
      // Reverses in place; after SortByShortId this gives oldest first.
      this.itemList.Reverse();
    }
    internal void SetQuarDAL(QuarDAL qdal)
    {
      // Later calls use the new DAL's session and table ids. itemList is kept, so ids gathered
      // through the old DAL are read back through the new one.
      this.quar = qdal;
    }
    /// <summary>
    /// All three helpers write through System.Diagnostics.Trace under the Quar category, so where
    /// output goes depends on the configured trace listeners.
    /// </summary>
    private static void debug(string msg)
    {
      Trace.WriteLine(msg, _cat);
    }
    private static void error(string msg)
    {
      Trace.WriteLine("error:" + msg, _cat);
    }
    private static void warning(string msg)
    {
      Trace.WriteLine("warning:" + msg, _cat);
    }
    #region IDisposable Members

    /// <summary>
    /// Only empties itemList; the QuarDAL, its session and its tables are left open and untouched.
    /// </summary>
    public void Dispose()
    {
      itemList.Clear();
    }
    #endregion

    /// <summary>
    /// Comparer chosen by column type: Long values sort descending because the comparison is
    /// negated, while text and DateTime values sort ascending.
    /// </summary>
    class SortTypeSorter : IComparer<SortType>
    {
      private byte DataT;
      public SortTypeSorter(byte dataType)
      {
        this.DataT = dataType;
      }
      public int Compare(SortType x, SortType y)
      {
        // The casts assume every Item matches DataT. Sort provides this by building each SortType
        // under the same type code, and a mismatch would throw InvalidCastException.
        if (DataT == (int)JetColtyp.Long)
        {
          // Example: values 3 and 7 compare as the negation of 3.CompareTo(7), which is 1, so 7
          // sorts before 3.
          return -((int)x.Item).CompareTo((int)y.Item);
        }
        else if (DataT == (int)JetColtyp.Text)
        {
          // string.CompareTo compares using the current culture.
          return ((string)x.Item).CompareTo((string)y.Item);
        }
        else if (DataT == (int)JetColtyp.Text2)
        {
          return ((string)x.Item).CompareTo((string)y.Item);
        }
        else if (DataT == (int)JetColtyp.LongDateTime)
        {
          return ((DateTime)x.Item).CompareTo((DateTime)y.Item);
        }

        // Unknown type codes make all items compare equal, so the sort gives them no defined
        // order.
        return 0;
      }


    }
    /// <summary>
    /// Pairs an item id with its boxed column value for the duration of one Sort call.
    /// </summary>
    class SortType
    {
      public object Item;
      public string ItemID;

      public SortType()
      {
      }

      public SortType(string id, object o)
      {
        Item = o;
        ItemID = id;
      }

    }
  }

}
