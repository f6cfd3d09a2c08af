/*
 * Declares a paged view over quarantine items. Generate overloads take item filters, user filters,
 * an index name or a CompareFields comparison. GetPage returns QuarItemProps arrays, and Pages,
 * TotalItems and ItemsPerPage describe the paging.
 */
using System;
using System.Collections.Generic;

namespace SelraNix.ML.Quar
{
    public interface IQuarSnapshot
    {
        void Generate();

        void Generate(string indexName);

        bool RetrieveItemIds { get; set; }

        /// <summary>
        /// CompareFields is the enum from FilterConstants.cs and sets how f's value is compared.
        /// </summary>
        void Generate(string indexName, Filter f, CompareFields comparefields);

        void Generate(Filter filter);

        void Generate(Filter[] filters, Filter userFilter);

        void Generate(Filter filter, Filter userFilter);

        void Sort(string columnName);

        void SortByShortId();

        void Generate(Filter filter, Filter[] userFilters);

        void Generate(Filter[] userFilters);

        void Generate(Filter[] filters, Filter[] userFilter);

        QuarItemProps[] GetPage(int pageNumber);

        /// <summary>
        /// Each pair joins an item id string with a DateTime, the same shape that GetIDList
        /// returns.
        /// </summary>
        void AddPredefinedItems(List<KeyValuePair<string, DateTime>> itemIDs);

        void CheckUnique();

        List<KeyValuePair<string, DateTime>> GetIDList();

        int Pages { get; }

        int TotalItems { get; }

        int ItemsPerPage { get;  set; }

        void Reverse();
    }
}
