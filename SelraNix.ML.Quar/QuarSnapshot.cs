/*
 * Keeps one quarantine snapshot alive for remote callers and runs its work through a
 * QuarSnapshotDAL. Most calls that touch the database borrow a QuarDAL from the Quar worker,
 * attach it to the snapshot DAL for that one call, detach it and hand it back in finally.
 * dtLastUse records the last use: the object sponsors its own remoting lease and stops renewing it
 * after two idle hours, and Dispose moves that time back so the lease ends at the next renewal.
 * The static helpers split filters on the "itemuser" field name and either pass both sets to one
 * Generate (AND), or generate in passes, keep each pass's ID list, add the lists back and call
 * CheckUnique (OR and groups).
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SelraNix.ML.Quar.Base;
using MEC.Configuration;

namespace SelraNix.ML.Quar
{
    /// <summary>
    /// Compares snapshot ID entries by their string key alone; the DateTime half never takes part.
    /// </summary>
    public class QuarItemsConditionComparer : IEqualityComparer<KeyValuePair<string, DateTime>>
    {
        public bool Equals(KeyValuePair<string, DateTime> x, KeyValuePair<string, DateTime> y)
        {
            // ("id1", t1) and ("id1", t2) count as the same item even when t1 and t2 differ.
            return x.Key.Equals(y.Key);
        }

        public int GetHashCode(KeyValuePair<string, DateTime> obj)
        {
            // Hashing only the key keeps the hash in line with Equals, so pairs that are equal
            // always share a hash; a null key hashes to 0.
            return obj.Key == null ? 0 : obj.Key.GetHashCode();
        }
    }

    /// <summary>
    /// As an ISponsor the object renews its own lease, so how long it lives depends on dtLastUse
    /// and not only on remote calls.
    /// </summary>
    public class QuarSnapshot : MarshalByRefObject, IQuarSnapshot, System.Runtime.Remoting.Lifetime.ISponsor, IDisposable
    {
        /// <summary>
        /// Holds the snapshot's state between calls and is disposed with this object; it has a
        /// QuarDAL attached only during a call.
        /// </summary>
        private QuarSnapshotDAL snapshotdal;
        /// <summary>
        /// Source of the QuarDAL borrowed for each database call and handed back to it afterwards.
        /// </summary>
        private Quar quarWorker;
        /// <summary>
        /// Forwards straight to the DAL's field and does not refresh dtLastUse.
        /// </summary>
        public bool RetrieveItemIds
        {
            get { return snapshotdal.retrieveItemIds; }
            set { snapshotdal.retrieveItemIds = value; }
        }

        /// <summary>
        /// Starts at construction time, so a snapshot that is never used still counts as idle from
        /// the moment it was made.
        /// </summary>
        private System.DateTime dtLastUse = DateTime.Now;

        internal QuarSnapshot(Quar qw, QuarSnapshotDAL quarsnapshot)
        {
            snapshotdal = quarsnapshot;
            quarWorker = qw;
        }

        /// <summary>
        /// Lease settings can only be changed while the lease is in the Initial state, so later
        /// calls return the lease unchanged. It starts with 5 minutes, each remote call tops it up
        /// to at least 25 seconds, and registering this object as sponsor makes the runtime ask
        /// Renewal before the lease runs out.
        /// </summary>
        public override Object InitializeLifetimeService()
        {
            System.Runtime.Remoting.Lifetime.ILease lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            if (lease.CurrentState == System.Runtime.Remoting.Lifetime.LeaseState.Initial) {
                lease.InitialLeaseTime = TimeSpan.FromMinutes(5.0);  // new 5 minutes
                lease.SponsorshipTimeout = TimeSpan.FromMinutes(5.0);
                lease.RenewOnCallTime = TimeSpan.FromSeconds(25.0);  // when called re-new for 25 seconds
                lease.Register(this);
            }
            return lease;
        }

        /// <summary>
        /// More than two hours since the last use returns TimeSpan.Zero, which lets the lease
        /// expire; otherwise it extends by 180 seconds. Last use 90 minutes ago gives 3 more
        /// minutes, while 2 hours and 1 minute gives Zero.
        /// </summary>
        public TimeSpan Renewal(System.Runtime.Remoting.Lifetime.ILease lease)
        {
            if ((DateTime.Now - dtLastUse).TotalHours > 2) {
                return TimeSpan.Zero;
            }
            return TimeSpan.FromSeconds(180);
        }

        /// <summary>
        /// Moving dtLastUse three hours back makes the next Renewal see more than two idle hours: a
        /// snapshot used 10 minutes ago now looks 3 hours 10 minutes idle, so its lease is not
        /// renewed.
        /// </summary>
        public void Dispose()
        {
            snapshotdal.Dispose();
            dtLastUse = dtLastUse.Subtract(new System.TimeSpan(3, 0, 0));
        }


        /// <summary>
        /// Each database call follows the same order: stamp the use, borrow a QuarDAL, attach it,
        /// run, then detach it. The catch detaches it too before rethrowing, so the snapshot DAL
        /// holds no QuarDAL after it goes back to the worker. FreeDAL runs in every case, even when
        /// quardal is still null because borrowing failed.
        /// </summary>
        public void Generate()
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate();
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// Same borrow, attach, detach and free sequence as Generate(); only the DAL call differs.
        /// </summary>
        public void Generate(string indexName)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(indexName);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// Same sequence as the other Generate overloads, with an index name, filter and compare
        /// fields passed through unchanged.
        /// </summary>
        public void Generate(string indexName, Filter f, CompareFields comparefields)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(indexName, f, comparefields);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// GenerateSnapshotAND and GenerateSnapshotOR both use this overload for a lone filter,
        /// whether or not it is an "itemuser" filter.
        /// </summary>
        public void Generate(Filter filter)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(filter);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// Used by GenerateSnapshotAND when there is exactly one non-user filter and one user
        /// filter.
        /// </summary>
        public void Generate(Filter filter, Filter userFilter)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(filter, userFilter);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// One non-user filter with several user filters.
        /// </summary>
        public void Generate(Filter filter, Filter[] userFilters)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(filter, userFilters);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// GenerateSnapshotAND and GenerateSnapshotOR also reach this with userFilter null when
        /// there are only non-user filters.
        /// </summary>
        public void Generate(Filter[] filters, Filter userFilter)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(filters, userFilter);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// GenerateSnapshotOR runs the user filters through this overload on their own, apart from
        /// the other filters.
        /// </summary>
        public void Generate(Filter[] userFilters)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(userFilters);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// Used by GenerateSnapshotAND when both sets hold more than one filter.
        /// </summary>
        public void Generate(Filter[] filters, Filter[] userFilters)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Generate(filters, userFilters);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// items is assigned only inside try; if the DAL call throws, the exception propagates
        /// after cleanup and the return is never reached.
        /// </summary>
        public QuarItemProps[] GetPage(int pageNumber)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            QuarItemProps[] items;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                items = snapshotdal.GetPage(pageNumber);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
            return items;
        }

        /// <summary>
        /// The list is returned from inside try, and finally still hands the QuarDAL back to the
        /// worker before the caller gets it.
        /// </summary>
        public List<KeyValuePair<string, DateTime>> GetIDList()
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                List<KeyValuePair<string, DateTime>> IdList = snapshotdal.GetIDList();
                snapshotdal.SetQuarDAL(null);
                return IdList;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// Works on the snapshot DAL alone, with no QuarDAL borrowed and no refresh of dtLastUse.
        /// </summary>
        public void CheckUnique()
        {
            snapshotdal.CheckUnique();
        }
        /// <summary>
        /// Takes ID lists saved from earlier passes; the OR and group helpers always call
        /// CheckUnique after using it.
        /// </summary>
        public void AddPredefinedItems(List<KeyValuePair<string, DateTime>> itemIDs)
        {
            snapshotdal.AddPredefinedItems(itemIDs);
        }

        /// <summary>
        /// Reading either count refreshes dtLastUse, so a client that only polls these keeps the
        /// snapshot from going idle.
        /// </summary>
        public int Pages { get { dtLastUse = DateTime.Now; return snapshotdal.Pages; } }
        public int TotalItems { get { dtLastUse = DateTime.Now; return snapshotdal.TotalItems; } }

        /// <summary>
        /// Both the getter and the setter count as use.
        /// </summary>
        public int ItemsPerPage
        {
            get { dtLastUse = DateTime.Now; return snapshotdal.ItemsPerPage; }
            set { dtLastUse = DateTime.Now; snapshotdal.ItemsPerPage = value; }
        }

        /// <summary>
        /// Works on the snapshot DAL alone and does not refresh dtLastUse.
        /// </summary>
        public void Reverse()
        {
            snapshotdal.Reverse();
        }

        /// <summary>
        /// function does look up for snapshot filters, split it for "userfilter" and other filters
        /// and generates snapshot on "userfilter" filters in combination with other filters <!-- "AND" -->
        /// </summary>
        public static void GenerateSnapshotAND(IQuarSnapshot snapshot, Filter[] genericFilters)
        {
            // Sorts filters by exact, case-sensitive FieldName: "itemuser" goes to userfilters and
            // every other name to otherfilters. A null genericFilters array throws in the foreach.
            List<Filter> userfilters = new List<Filter>();
            List<Filter> otherfilters = new List<Filter>();

            foreach (Filter f in genericFilters) {
                if (f.FieldName == "itemuser") userfilters.Add(f);
                else otherfilters.Add(f);
            }

            // The nine count combinations (0, 1 or more than 1 on each side) are each handled
            // once, so every input either throws here or reaches exactly one Generate call. With 2
            // user and 3 other filters it calls Generate(Filter[], Filter[]).
            if (userfilters.Count == 0 && otherfilters.Count == 0) { throw new ArgumentException("No Filters Specified"); }
            if (userfilters.Count == 0 && otherfilters.Count == 1) { snapshot.Generate(otherfilters[0]); return; }
            if (userfilters.Count == 1 && otherfilters.Count == 0) { snapshot.Generate(userfilters[0]); return; }
            if (userfilters.Count == 1 && otherfilters.Count == 1) { Quar.debug("((userfilters.Count == 1) && (otherfilters.Count == 1))"); snapshot.Generate(otherfilters[0], userfilters[0]); return; }
            if (userfilters.Count > 1 && otherfilters.Count == 1) { Quar.debug("((userfilters.Count > 1) && (otherfilters.Count == 1))"); snapshot.Generate(otherfilters[0], userfilters.ToArray()); return; }
            if (userfilters.Count > 1 && otherfilters.Count > 1) {
                Quar.debug("((userfilters.Count > 1) && (otherfilters.Count > 1))");
                snapshot.Generate(otherfilters.ToArray(), userfilters.ToArray());
                return;
            }
            if (userfilters.Count == 1 && otherfilters.Count > 1) {
                Quar.debug("((userfilters.Count == 1) && (otherfilters.Count > 1))");
                snapshot.Generate(otherfilters.ToArray(), userfilters[0]);
                return;
            }
            if (userfilters.Count > 1 && otherfilters.Count == 0) {
                Quar.debug("((userfilters.Count > 1) && (otherfilters.Count == 0))");
                snapshot.Generate(userfilters.ToArray()); return;
            }
            if (userfilters.Count == 0 && otherfilters.Count > 1) {
                Quar.debug("((userfilters.Count == 0) && (otherfilters.Count > 1))");
                // A typed null local selects the Generate(Filter[], Filter) overload with no user
                // filter.
                Filter f = null;
                snapshot.Generate(otherfilters.ToArray(), f);
                return;
            }
        }

        /// <summary>
        /// Same borrow, attach, detach and free sequence as Generate.
        /// </summary>
        public void Sort(string columnName)
        {
            QuarDAL quardal = null;
            dtLastUse = DateTime.Now;
            try {
                quarWorker.GetAvailableDAL(out quardal, false);
                snapshotdal.SetQuarDAL(quardal);
                snapshotdal.Sort(columnName);
                snapshotdal.SetQuarDAL(null);
            }
            catch {
                snapshotdal.SetQuarDAL(null);
                throw;
            }
            finally {
                quarWorker.FreeDAL(quardal);
            }
        }

        /// <summary>
        /// Works on the snapshot DAL alone, with no QuarDAL borrowed and no refresh of dtLastUse.
        /// </summary>
        public void SortByShortId()
        {
            snapshotdal.SortByShortId();
        }

        /// <summary>
        /// function does look up for snapshot filters, split it for "userfilter" and other filters
        /// and generates snapshot on the other filters OR on the "userfilter" filters
        /// generates in several steps, all chosen id's are tied with function CheckUnique()
        /// </summary>
        public static void GenerateSnapshotOR(IQuarSnapshot snapshot, Filter[] genericFilters)
        {
            // Splits the filters the same way as GenerateSnapshotAND. The branches below do not
            // return, but their conditions exclude each other, so only one of them runs before
            // CheckUnique.
            List<Filter> userfilters = new List<Filter>();
            List<Filter> otherfilters = new List<Filter>();

            foreach (Filter f in genericFilters) {
                if (f.FieldName == "itemuser") userfilters.Add(f);
                else otherfilters.Add(f);
            }

            if (userfilters.Count == 0 && otherfilters.Count == 0) { throw new ArgumentException("No Filters Specified"); }
            if (userfilters.Count == 0 && otherfilters.Count == 1) { snapshot.Generate(otherfilters[0]); }
            if (userfilters.Count == 1 && otherfilters.Count == 0) { snapshot.Generate(userfilters[0]); }
            // For a mixed set the non-user filters run first, and their IDs are captured before
            // the user-filter pass and added back after it. The snapshot ends with the user-filter
            // result plus the saved IDs.
            if (userfilters.Count == 1 && otherfilters.Count == 1) {
                snapshot.Generate(otherfilters[0]);
                List<KeyValuePair<string, DateTime>> listOfIdExtra1 = snapshot.GetIDList();
                snapshot.Generate(userfilters[0]);
                snapshot.AddPredefinedItems(listOfIdExtra1);
            }
            if (userfilters.Count > 1 && otherfilters.Count == 1) {
                snapshot.Generate(otherfilters[0]);
                List<KeyValuePair<string, DateTime>> listOfIdExtra1 = snapshot.GetIDList();
                snapshot.Generate(userfilters.ToArray());
                snapshot.AddPredefinedItems(listOfIdExtra1);
            }
            if (userfilters.Count > 1 && otherfilters.Count > 1) {
                Filter f = null;
                snapshot.Generate(otherfilters.ToArray(), f);
                List<KeyValuePair<string, DateTime>> listOfIdExtra1 = snapshot.GetIDList();
                snapshot.Generate(userfilters.ToArray());
                snapshot.AddPredefinedItems(listOfIdExtra1);
            }
            if (userfilters.Count == 1 && otherfilters.Count > 1) {
                Filter f = null;
                snapshot.Generate(otherfilters.ToArray(), f);
                List<KeyValuePair<string, DateTime>> listOfIdExtra1 = snapshot.GetIDList();
                snapshot.Generate(userfilters[0]);
                snapshot.AddPredefinedItems(listOfIdExtra1);
            }
            if (userfilters.Count > 1 && otherfilters.Count == 0) {
                snapshot.Generate(userfilters.ToArray()); 
            }
            if (userfilters.Count == 0 && otherfilters.Count > 1) {
                Filter f = null;
                snapshot.Generate(otherfilters.ToArray(), f);
            }

            // Runs after every branch, including the single-pass ones.
            snapshot.CheckUnique();
        }

        /// <summary>
        /// G1 is required: a null array throws in GenerateSnapshotAND. G2 and G3 are skipped when
        /// null. When G2 is null nothing is regenerated, so listOfIdExtra2 repeats the G1 IDs. The
        /// snapshot ends with the last generated group plus both saved lists, then CheckUnique
        /// runs.
        /// </summary>
        public static void GenerateSnapshotANDGroup(IQuarSnapshot snapshot, Filter[] genericFiltersAND_G1, Filter[] genericFiltersAND_G2, Filter[] genericFiltersAND_G3)
        {
            GenerateSnapshotAND(snapshot, genericFiltersAND_G1);                                                                            //G1
            List<KeyValuePair<string, DateTime>> listOfIdExtra1 = snapshot.GetIDList();
            if (genericFiltersAND_G2 != null) GenerateSnapshotAND(snapshot, genericFiltersAND_G2);                                          //G2
            List<KeyValuePair<string, DateTime>> listOfIdExtra2 = snapshot.GetIDList();
            if (genericFiltersAND_G3 != null) GenerateSnapshotAND(snapshot, genericFiltersAND_G3);                                          //G3
            snapshot.AddPredefinedItems(listOfIdExtra1);
            snapshot.AddPredefinedItems(listOfIdExtra2);

            snapshot.CheckUnique(); 
        }

        /// <summary>
        /// Generates each group in list order and saves its IDs, so the snapshot ends with the last
        /// group's result and that group's IDs are also added back from its own saved list. An
        /// empty list generates nothing and only calls CheckUnique on the current contents.
        /// </summary>
        public static void GenerateSnapshotANDGroup(IQuarSnapshot snapshot, List<Filter[]> filterArrays)
        {
            List<List<KeyValuePair<string, DateTime>>> lists_of_keyvalues = new List<List<KeyValuePair<string, DateTime>>>();
            foreach (Filter[] filterArray in filterArrays) {
                GenerateSnapshotAND(snapshot, filterArray);
                lists_of_keyvalues.Add(snapshot.GetIDList());
            }
            foreach (List<KeyValuePair<string, DateTime>> list in lists_of_keyvalues) {
                snapshot.AddPredefinedItems(list);
            }
            snapshot.CheckUnique(); 
        }
    }
}
