extern alias AtlasSrvExport;
extern alias UserPresenceSrvExport;

using System;
using System.Collections.Generic;
using System.Linq;
using AtlasSrvExport::CALBEREL.Atlas.Log;
using UserPresenceSrvExport::CALBEREL.Atlas.UserPresence;

namespace CALBEREL.Atlas.Federation.Extensions
{
    /// <summary>
    /// Class to add or change functionality to the <see cref="Categories"/> type.
    /// </summary>
    internal static class ExtensionsCategories
    {
        /// <summary>
        /// This method performs additive updates to another <see cref="Categories"/>. It does not remove categories from the target one, because:
        /// Categories subscription acceptance have to come with a full list of categories. If a category's not existing in the current subscription, it would be removed otherwise.
        /// Only one category til date exists for which this feature might remain useful. If this would change, this method should be replaced again by an overriden "!=" operator method.
        /// </summary>
        /// <returns>the list of updated attributes, or null if nothing has to be changed.</returns>
        public static List<string> UpdateTo(this Categories a_categories, ref Categories a_otherCategories)
        {
            try
            {
                List<string> l_updatedAttributes = new List<string>();

                // Nothing to merge: an empty list comes back and the target is left as it was,
                // even when null.
                if (a_categories.Category == null || a_categories.Category.Count == 0) { return new List<string>(); }
                // The target is created on demand; the ref parameter hands the new instance back
                // to the caller.
                if (a_otherCategories == null) { a_otherCategories = new Categories(); }
                // Namespace and URI always follow the source, even when no category changes.
                a_otherCategories.Xmlns = a_categories.Xmlns;
                a_otherCategories.Uri = a_categories.Uri;

                //if the dynamic property contains no content to be set, simply copy all categories to the dynamic property and be done with it
                if (a_otherCategories.Category == null || a_otherCategories.Category.Count == 0)
                {
                    // An empty target takes the non-empty source categories; the returned names
                    // are exactly those copied.
                    a_otherCategories.Category = a_categories.Category.Where(x => !x.IsEmpty()).ToList();
                    return a_categories.Category.Where(x => !x.IsEmpty()).Select(x => x.Name).ToList();
                }

                //else: update existing categories with new values
                List<Category> l_newCategories = new List<Category>();
                // Each non-empty source category replaces the target entry of the same name and
                // moves to the end; other target entries stay. E.g. target {state, note} and
                // source {state} give {note, state} and return ["state"].
                foreach (Category l_category in a_categories.Category)
                {
                    //also "empty" categories shall be ignored, because they shall not delete foreign dependent ones:
                    if (l_category.IsEmpty()) { continue; }

                    for (int i = 0; i < a_otherCategories.Category.Count; i++)
                    {
                        // Names are compared ordinally and case-sensitively.
                        if (a_otherCategories.Category[i].Name == l_category.Name)
                        {
                            a_otherCategories.Category.RemoveAt(i);
                            //otherCategories may not contain any category multiple times
                        }
                    }
                    l_newCategories.Add(l_category);
                    l_updatedAttributes.Add(l_category.Name);
                }

                // New entries are added only after all removals, so later source categories never
                // match and remove them.
                a_otherCategories.Category.AddRange(l_newCategories);
                return l_updatedAttributes;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as no updates; the target may already be
                // partly changed.
                Log.Presence.ERROR(ex);
            }
            return new List<string>();
        }

        /// <summary>
        /// Any category having an Availability and Status setting shall not be considered "empty". The "note" Category may contain no text. But any other category must not be empty. 
        /// </summary>
        public static bool IsEmpty(this Category a_category)
        {
            // Only the Name decides which payload is checked; names are compared case-sensitively.
            if (a_category.Name == "state")
            {
                // A state category without availability text counts as empty.
                return string.IsNullOrEmpty(a_category.State?.Availability);
            }
            if (a_category.Name == "contactCard")
            {
                return a_category.ContactCard == null;
            }
            if (a_category.Name == "calendarData")
            {
                return a_category.CalendarData == null;
            }
            if (a_category.Name == "note")
            {
                return a_category.Note == null;
            }
            if (a_category.Name == "services")
            {
                return a_category.Services?.Service?.Capabilities == null;
            }
            // Categories with any other name count as empty, so UpdateTo never copies them.
            return true;
        }
    }
}
