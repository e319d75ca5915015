/*
 * Holds two process-wide lists: sidebar pages grouped by name, and health status sources. Pages
 * are kept sorted by Order across all groups. Group names are remembered separately, in the order
 * they were first registered, so group order and page order are independent. Health sources are
 * functions called again on every Collect, so the Test Health page always reads current values.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

// Sidebar page registry, plus the registry of health status sources
// (FeatureStatus lives in FeatureStatus.cs) merged into the Test Health page.

internal sealed class UiPage
{
    internal string Group;
    internal string Title;
    internal int Order;
    /// <summary>
    /// Factory-registered pages leave Page null, so GroupFor cannot find them.
    /// </summary>
    internal Func<TabPage> Factory;   // optional lazy builder
    internal TabPage Page;            // or a prebuilt page
}

internal static class PageRegistry
{
    private static readonly List<UiPage> pages = new List<UiPage>();
    private static readonly List<string> groupOrder = new List<string>();

    internal static void Register(string group, string title, int order, Func<TabPage> factory)
    {
        // Invalid registrations are dropped silently; a null title is accepted.
        if (string.IsNullOrEmpty(group) || factory == null)
            return;
        pages.Add(new UiPage { Group = group, Title = title, Order = order, Factory = factory });
        if (!groupOrder.Contains(group))
            groupOrder.Add(group);
        // The whole list is re-sorted after each add. List.Sort is not stable, so pages with equal
        // Order have no guaranteed relative order.
        pages.Sort(delegate(UiPage a, UiPage b) { return a.Order.CompareTo(b.Order); });
    }

    internal static void Register(string group, string title, int order, TabPage page)
    {
        if (page == null || string.IsNullOrEmpty(group))
            return;
        // The factory hands back the same instance on every call, and Page is set so that GroupFor
        // can match it by reference.
        pages.Add(new UiPage { Group = group, Title = title, Order = order, Factory = delegate { return page; }, Page = page });
        if (!groupOrder.Contains(group))
            groupOrder.Add(group);
        pages.Sort(delegate(UiPage a, UiPage b) { return a.Order.CompareTo(b.Order); });
    }

    internal static string GroupFor(TabPage page)
    {
        foreach (UiPage candidate in pages)
        {
            if (ReferenceEquals(candidate.Page, page))
                return candidate.Group;
        }
        return "";
    }

    /// <summary>
    /// Because pages are sorted, this returns the lowest-Order page of the group, or null when the
    /// group has none. Group names are compared case-sensitively.
    /// </summary>
    internal static UiPage First(string group)
    {
        foreach (UiPage candidate in pages)
        {
            if (string.Equals(candidate.Group, group, StringComparison.Ordinal))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Returns a new list in first-registration order, so callers cannot change the registry
    /// through it.
    /// </summary>
    internal static List<string> Groups()
    {
        List<string> result = new List<string>();
        foreach (string group in groupOrder)
        {
            if (result.IndexOf(group) < 0)
                result.Add(group);
        }
        return result;
    }

    internal static List<UiPage> PagesFor(string group)
    {
        List<UiPage> result = new List<UiPage>();
        foreach (UiPage page in pages)
        {
            if (string.Equals(page.Group, group, StringComparison.Ordinal))
                result.Add(page);
        }
        return result;
    }

    internal static List<UiPage> All()
    {
        // A shallow copy: the list is new, but the UiPage objects are shared.
        return new List<UiPage>(pages);
    }

    internal static void Clear()
    {
        pages.Clear();
        groupOrder.Clear();
    }
}

// Recompute-on-read merge source for the Test Health page.
internal static class HealthStatusRegistry
{
    private static readonly List<Func<IEnumerable<FeatureStatus>>> sources =
        new List<Func<IEnumerable<FeatureStatus>>>();

    internal static void Register(Func<IEnumerable<FeatureStatus>> source)
    {
        // Delegate equality means a second registration of the same method on the same target is
        // ignored.
        if (source != null && !sources.Contains(source))
            sources.Add(source);
    }

    internal static List<FeatureStatus> Collect()
    {
        List<FeatureStatus> result = new List<FeatureStatus>();
        // Works from a copy, so a source that registers another source during collection does not
        // disturb the loop.
        Func<IEnumerable<FeatureStatus>>[] snapshot = sources.ToArray();
        foreach (Func<IEnumerable<FeatureStatus>> source in snapshot)
        {
            try
            {
                IEnumerable<FeatureStatus> items = source();
                if (items == null)
                    continue;
                foreach (FeatureStatus status in items)
                {
                    // If a source throws partway through its items, the items already added from
                    // it stay in the result.
                    if (status != null)
                        result.Add(status);
                }
            }
            catch
            {
                // A provider that throws must not take down the health page.
            }
        }
        return result;
    }

    internal static void Clear()
    {
        sources.Clear();
    }
}
