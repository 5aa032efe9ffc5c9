/*
 * Defines a Blazor page at /users that lists SAP users, filters them, and shows details for one of
 * them. When the page starts, OnInitializedAsync loads the user list and the recommendation list
 * from the injected service. BuildRenderTree draws a toolbar whose inputs write straight into the
 * filter fields, then a table of FilteredUsers capped at 200 rows, then a detail panel whenever a
 * user is selected. Clicking a user name runs SelectUser, which fetches that user again from the
 * service. The close button clears the selection. Every event callback changes a field, and the
 * re-render that follows recomputes FilteredUsers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using SAPGuard.Core.Entities;
using SAPGuard.Core.Enums;
using SAPGuard.Core.Interfaces;

namespace SAPGuard.Dashboard.Pages;

[Route("/users")]
public class UserDetailsPage : ComponentBase
{
    /// <summary>
    /// Null means the users have not loaded yet, and the page shows the loading message instead of
    /// the table. An empty list still renders the table with zero rows.
    /// </summary>
    private List<SapUser>? _users;
    /// <summary>
    /// Searched per table row to fill the Action column. It may still be null while rows render, so
    /// the lookup uses a null-conditional call.
    /// </summary>
    private List<UserRecommendation>? _recommendations;
    /// <summary>
    /// Holds the copy returned by Service.GetUserAsync, not the row object the user clicked. A
    /// non-null value makes the detail panel render, and the close button sets it back to null.
    /// </summary>
    private SapUser? _selectedUser;
    /// <summary>
    /// An empty or whitespace value turns the text search off.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Compared with CurrentLicenseType.ToString(), so it holds an enum member name taken from the
    /// select box. An empty or whitespace value turns the type filter off.
    /// </summary>
    private string _filterType = "";
    private bool _showInactiveOnly;
    private bool _showLockedOnly;

    [Inject] ILocalizationService Loc { get; set; } = null!;
    [Inject] ISapGuardLocalService Service { get; set; } = null!;

    /// <summary>
    /// Recomputed on every read, and one render reads it several times: for the count, the rows,
    /// and the truncation check. The four filters are ANDed, and each one passes everything when
    /// its field is empty or false. For example, the search "ab" with both boxes unchecked keeps
    /// users named "ABC" or with a full name containing "Ab", because the match ignores case. When
    /// _users is null the result is an empty list.
    /// </summary>
    private List<SapUser> FilteredUsers => (_users ?? [])
        .Where(u => string.IsNullOrWhiteSpace(_searchText) ||
                    u.UserName.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                    u.FullName.Contains(_searchText, StringComparison.OrdinalIgnoreCase))
        .Where(u => string.IsNullOrWhiteSpace(_filterType) ||
                    u.CurrentLicenseType.ToString() == _filterType)
        .Where(u => !_showInactiveOnly || u.IsInactive)
        .Where(u => !_showLockedOnly || u.IsLocked)
        .ToList();

    /// <summary>
    /// Writes the markup by hand with literal sequence numbers, which Blazor uses to diff renders.
    /// Each number stays fixed in source order, and every loop iteration reuses the same numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h2");
        builder.AddMarkupContent(1, "👥 ");
        builder.AddContent(2, Loc.Get("UserDetails"));
        builder.CloseElement();
        builder.AddMarkupContent(3, "\n\n");

        // Toolbar: search, licence type filter, status check boxes
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "toolbar");

        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "text");
        builder.AddAttribute(8, "placeholder", Loc.Get("SearchUsers"));
        builder.AddAttribute(9, "class", "search-input");
        // Two-way binding: the value is formatted from _searchText, and the oninput binder writes
        // each keystroke back. SetUpdatesAttributeName tells the renderer that this event changes
        // the value attribute.
        builder.AddAttribute(10, "value", BindConverter.FormatValue(_searchText));
        builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => _searchText = value, _searchText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n    ");

        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "class", "filter-select");
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_filterType));
        // The select updates _filterType only on change, not on each key press.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _filterType = value, _filterType));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(17, "option");
        // This first option has no text value, so choosing it clears the type filter through the
        // empty check in FilteredUsers.
        builder.AddAttribute(18, "value");
        builder.AddContent(19, Loc.Get("AllTypes"));
        builder.CloseElement();
        // Each option's value and text are the enum member, which renders as its name. That name
        // is the same string FilteredUsers compares against CurrentLicenseType.ToString().
        foreach (var licenseType in Enum.GetValues<SapLicenseType>())
        {
            builder.OpenElement(20, "option");
            builder.AddAttribute(21, "value", licenseType);
            builder.AddContent(22, licenseType);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n    ");

        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "filter-check");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "type", "checkbox");
        // Checkbox binding uses the bool overloads and tracks the checked attribute rather than
        // value.
        builder.AddAttribute(28, "checked", BindConverter.FormatValue(_showInactiveOnly));
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _showInactiveOnly = value, _showInactiveOnly));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(30, " ");
        builder.AddContent(31, Loc.Get("InactiveOnly"));
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n    ");

        builder.OpenElement(33, "label");
        builder.AddAttribute(34, "class", "filter-check");
        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "checkbox");
        builder.AddAttribute(37, "checked", BindConverter.FormatValue(_showLockedOnly));
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _showLockedOnly = value, _showLockedOnly));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(39, " ");
        builder.AddContent(40, Loc.Get("LockedOnly"));
        builder.CloseElement();

        builder.CloseElement();

        // The toolbar above still renders while loading, so filter changes made before the data
        // arrives apply once it does.
        if (_users == null)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "loading");
            builder.AddContent(43, Loc.Get("LoadingUsers"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "stats-bar");
            // Passes the filtered count and the full count to the ShowingXofY text.
            builder.AddContent(46, Loc.Get("ShowingXofY", FilteredUsers.Count, _users.Count));
            builder.CloseElement();

            builder.OpenElement(47, "table");
            builder.AddAttribute(48, "class", "data-table");
            builder.OpenElement(49, "thead");
            builder.OpenElement(50, "tr");
            builder.OpenElement(51, "th");
            builder.AddContent(52, Loc.Get("UserName"));
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n                ");
            builder.OpenElement(54, "th");
            builder.AddContent(55, Loc.Get("FullName"));
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                ");
            // This column header is fixed markup and is not localized.
            builder.AddMarkupContent(57, "<th>USTYP</th>\n                ");
            builder.OpenElement(58, "th");
            builder.AddContent(59, Loc.Get("CurrentType"));
            builder.CloseElement();
            builder.AddMarkupContent(60, "\n                ");
            builder.OpenElement(61, "th");
            builder.AddContent(62, Loc.Get("RecommendedType"));
            builder.CloseElement();
            builder.AddMarkupContent(63, "\n                ");
            builder.OpenElement(64, "th");
            builder.AddContent(65, Loc.Get("LastLogon"));
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n                ");
            builder.OpenElement(67, "th");
            builder.AddContent(68, Loc.Get("Status"));
            builder.CloseElement();
            builder.AddMarkupContent(69, "\n                ");
            builder.OpenElement(70, "th");
            builder.AddContent(71, Loc.Get("Action"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n        ");

            builder.OpenElement(73, "tbody");
            // Renders at most 200 rows. The notice further down reports when more users passed the
            // filters.
            foreach (var user in FilteredUsers.Take(200))
            {
                builder.OpenElement(74, "tr");
                builder.AddAttribute(75, "class", GetRowClass(user));

                builder.OpenElement(76, "td");
                builder.OpenElement(77, "a");
                builder.AddAttribute(78, "href", "#");
                // The lambda captures this iteration's user, so each link selects its own row.
                // Preventing the default action keeps the "#" link from navigating.
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectUser(user)));
                builder.AddEventPreventDefaultAttribute(80, "onclick", true);
                builder.AddContent(81, user.UserName);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(82, "\n                    ");

                builder.OpenElement(83, "td");
                builder.AddContent(84, user.FullName);
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n                    ");

                builder.OpenElement(86, "td");
                builder.AddContent(87, user.UserType);
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n                    ");

                builder.OpenElement(89, "td");
                // A user with no licence assignment shows a warning sign and the NoLicense text
                // instead of the type name.
                builder.AddContent(90, !user.HasLicenseAssignment
                    ? "⚠\uFE0F " + Loc.Get("NoLicense")
                    : user.CurrentLicenseType.ToString());
                builder.CloseElement();
                builder.AddMarkupContent(91, "\n                    ");

                builder.OpenElement(92, "td");
                // A recommended type equal to the enum's default value shows as a dash.
                builder.AddContent(93, user.RecommendedLicenseType == default
                    ? "—"
                    : user.RecommendedLicenseType.ToString());
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                    ");

                builder.OpenElement(95, "td");
                // Dates only, for example 2024-03-05. A null date shows the localized Never text.
                builder.AddContent(96, user.LastLogonDate?.ToString("yyyy-MM-dd") ?? Loc.Get("Never"));
                builder.CloseElement();
                builder.AddMarkupContent(97, "\n                    ");

                builder.OpenElement(98, "td");
                // The badge checks are independent, so one user can show several badges at once,
                // such as both Inactive and Locked.
                if (user.IsInactive)
                {
                    builder.OpenElement(99, "span");
                    builder.AddAttribute(100, "class", "badge badge-warning");
                    builder.AddContent(101, Loc.Get("Inactive"));
                    builder.CloseElement();
                }
                if (user.IsLocked)
                {
                    builder.OpenElement(102, "span");
                    builder.AddAttribute(103, "class", "badge badge-danger");
                    builder.AddContent(104, Loc.Get("Locked"));
                    builder.CloseElement();
                }
                if (!user.HasLicenseAssignment)
                {
                    builder.OpenElement(105, "span");
                    builder.AddAttribute(106, "class", "badge badge-danger");
                    builder.AddContent(107, Loc.Get("NoLicense"));
                    builder.CloseElement();
                }
                // The non-dialog badge shows the user type itself, not a localized label.
                if (user.IsNonDialog)
                {
                    builder.OpenElement(108, "span");
                    builder.AddAttribute(109, "class", "badge badge-info");
                    builder.AddContent(110, user.UserType);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n                    ");

                builder.OpenElement(112, "td");
                // Takes the first recommendation whose user name matches, ignoring case. This is a
                // linear scan for every rendered row, so cost grows with up to 200 rows times the
                // number of recommendations.
                var recommendation = _recommendations?.FirstOrDefault(r =>
                    r.UserName.Equals(user.UserName, StringComparison.OrdinalIgnoreCase));
                if (recommendation != null)
                {
                    builder.OpenElement(113, "span");
                    builder.AddAttribute(114, "class", "badge badge-action");
                    // The action enum's name doubles as the localization key.
                    builder.AddContent(115, Loc.Get(recommendation.Action.ToString()));
                    builder.AddMarkupContent(116, " → $");
                    // N0 adds group separators and rounds to a whole number using the current
                    // culture. For example, 1234.5 shows as 1,235 in en-US.
                    builder.AddContent(117, recommendation.AnnualSavings.ToString("N0"));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Compares against the full filtered count, so the notice appears only when rows were
            // actually cut off.
            if (FilteredUsers.Count > 200)
            {
                builder.OpenElement(118, "p");
                builder.AddAttribute(119, "class", "truncation-notice");
                builder.AddContent(120, Loc.Get("ShowingFirst", 200, FilteredUsers.Count));
                builder.CloseElement();
            }
        }

        // The panel renders after the table and does not depend on the loading branch.
        if (_selectedUser != null)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "detail-panel");

            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "detail-header");
            builder.OpenElement(125, "h3");
            builder.AddContent(126, _selectedUser.UserName);
            builder.CloseElement();
            builder.AddMarkupContent(127, "\n            ");
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "btn-close");
            // Clearing the field inside the callback triggers a re-render, which drops the panel.
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _selectedUser = null; }));
            builder.AddMarkupContent(131, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(132, "\n        ");

            builder.OpenElement(133, "div");
            builder.AddAttribute(134, "class", "detail-body");

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "detail-row");
            builder.OpenElement(137, "span");
            builder.AddContent(138, Loc.Get("FullName"));
            builder.AddContent(139, ":");
            builder.CloseElement();
            builder.AddContent(140, " ");
            builder.AddContent(141, _selectedUser.FullName);
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n            ");

            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "detail-row");
            builder.OpenElement(145, "span");
            builder.AddContent(146, Loc.Get("UserTypeLabel"));
            builder.AddContent(147, ":");
            builder.CloseElement();
            builder.AddContent(148, " ");
            builder.AddContent(149, _selectedUser.UserType);
            builder.AddContent(150, " (");
            // The value is rendered a second time through a char cast, so the part in parentheses
            // shows the character whose code equals the underlying value.
            builder.AddContent(151, (char)_selectedUser.UserType);
            builder.AddContent(152, ")");
            builder.CloseElement();
            builder.AddMarkupContent(153, "\n            ");

            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "detail-row");
            builder.OpenElement(156, "span");
            builder.AddContent(157, Loc.Get("CurrentLicense"));
            builder.AddContent(158, ":");
            builder.CloseElement();
            builder.AddContent(159, " ");
            builder.AddContent(160, _selectedUser.CurrentLicenseType);
            builder.CloseElement();
            builder.AddMarkupContent(161, "\n            ");

            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "detail-row");
            builder.OpenElement(164, "span");
            builder.AddContent(165, Loc.Get("RecommendedType"));
            builder.AddContent(166, ":");
            builder.CloseElement();
            builder.AddContent(167, " ");
            builder.AddContent(168, _selectedUser.RecommendedLicenseType);
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n            ");

            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "detail-row");
            builder.OpenElement(172, "span");
            builder.AddContent(173, Loc.Get("LockStatusLabel"));
            builder.AddContent(174, ":");
            builder.CloseElement();
            builder.AddContent(175, " ");
            builder.AddContent(176, _selectedUser.LockStatus);
            builder.CloseElement();
            builder.AddMarkupContent(177, "\n            ");

            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "detail-row");
            builder.OpenElement(180, "span");
            builder.AddContent(181, Loc.Get("LastLogon"));
            builder.AddContent(182, ":");
            builder.CloseElement();
            builder.AddContent(183, " ");
            // Unlike the table, the panel also shows the time, for example 2024-03-05 14:30.
            builder.AddContent(184, _selectedUser.LastLogonDate?.ToString("yyyy-MM-dd HH:mm") ?? Loc.Get("Never"));
            builder.CloseElement();
            builder.AddMarkupContent(185, "\n            ");

            builder.OpenElement(186, "div");
            builder.AddAttribute(187, "class", "detail-row");
            builder.OpenElement(188, "span");
            builder.AddContent(189, Loc.Get("SystemClient"));
            builder.AddContent(190, ":");
            builder.CloseElement();
            builder.AddContent(191, " ");
            builder.AddContent(192, _selectedUser.SystemId);
            builder.AddContent(193, " / ");
            builder.AddContent(194, _selectedUser.ClientId);
            builder.CloseElement();

            // The heading shows the full role count, but only the first 20 roles are listed.
            if (_selectedUser.Roles.Count > 0)
            {
                builder.OpenElement(195, "h4");
                builder.AddContent(196, Loc.Get("Roles"));
                builder.AddContent(197, " (");
                builder.AddContent(198, _selectedUser.Roles.Count);
                builder.AddContent(199, ")");
                builder.CloseElement();
                builder.AddMarkupContent(200, "\n                ");
                builder.OpenElement(201, "ul");
                builder.AddAttribute(202, "class", "role-list");
                foreach (var role in _selectedUser.Roles.Take(20))
                {
                    builder.OpenElement(203, "li");
                    builder.AddContent(204, role.RoleName);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (_selectedUser.TCodeUsages.Count > 0)
            {
                builder.OpenElement(205, "h4");
                builder.AddContent(206, Loc.Get("TCodeUsage"));
                builder.AddContent(207, " (");
                builder.AddContent(208, _selectedUser.TCodeUsages.Count);
                builder.AddContent(209, ")");
                builder.CloseElement();
                builder.AddMarkupContent(210, "\n                ");
                builder.OpenElement(211, "ul");
                builder.AddAttribute(212, "class", "tcode-list");
                // Lists the 20 most executed transaction codes, highest count first. The heading
                // count still covers all of them.
                foreach (var usage in _selectedUser.TCodeUsages.OrderByDescending(t => t.ExecutionCount).Take(20))
                {
                    builder.OpenElement(213, "li");
                    builder.AddContent(214, usage.TCode);
                    builder.AddMarkupContent(215, " — ");
                    builder.AddContent(216, usage.ExecutionCount);
                    builder.AddContent(217, " ");
                    builder.AddContent(218, Loc.Get("Executions"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // These recommendations come from the user object fetched by SelectUser, not from
            // _recommendations, and all of them are listed with no cap.
            if (_selectedUser.Recommendations.Count > 0)
            {
                builder.OpenElement(219, "h4");
                builder.AddContent(220, Loc.Get("Recommendations"));
                builder.CloseElement();
                foreach (var rec in _selectedUser.Recommendations)
                {
                    builder.OpenElement(221, "div");
                    builder.AddAttribute(222, "class", "rec-card");
                    builder.OpenElement(223, "strong");
                    builder.AddContent(224, rec.Rule);
                    builder.AddContent(225, ":");
                    builder.CloseElement();
                    builder.AddContent(226, " ");
                    builder.AddContent(227, Loc.Get(rec.Action.ToString()));
                    builder.AddContent(228, " ");
                    builder.AddContent(229, rec.FromType);
                    builder.AddMarkupContent(230, " → ");
                    builder.AddContent(231, rec.ToType);
                    // Raw markup inserts a line break between the action line and the savings
                    // line.
                    builder.AddMarkupContent(232, "\n                        <br>");
                    builder.AddContent(233, Loc.Get("Savings"));
                    builder.AddContent(234, ": $");
                    builder.AddContent(235, rec.AnnualSavings.ToString("N0"));
                    builder.AddContent(236, " | ");
                    builder.AddContent(237, rec.Justification);
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Users load first, then recommendations. Blazor renders once when this method first yields
    /// and again when it finishes. The table can therefore appear before _recommendations is set,
    /// which the null-conditional lookup allows.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _users = await Service.GetUsersAsync();
        _recommendations = await Service.GetRecommendationsAsync();
    }

    /// <summary>
    /// Fetches the user again by name instead of reusing the row object, presumably to get a fuller
    /// record. The panel updates after the await completes, and a null result hides it.
    /// </summary>
    private async Task SelectUser(SapUser user)
    {
        _selectedUser = await Service.GetUserAsync(user.UserName);
    }

    /// <summary>
    /// Picks one class by priority: inactive first, then locked, then no licence. For example, a
    /// user who is both inactive and locked gets only row-inactive. Users matching none of these
    /// get an empty class.
    /// </summary>
    private static string GetRowClass(SapUser u) =>
        u.IsInactive ? "row-inactive" :
        u.IsLocked ? "row-locked" :
        !u.HasLicenseAssignment ? "row-unclassified" : "";
}
