using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using BrightIdeasSoftware;
using CommonUI.Misc;

namespace CommonUI.Components;

/// <summary>
/// Custom listview object to minimize subsequent effort.
/// </summary>
public class AfObjectListView : ObjectListView
{
    /// <summary>
    /// When set, replacing Objects keeps a row selected at the same index, clamped into range.
    /// </summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool MaintainRowSelection { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string WaterMarkText
    {
        // The watermark maps onto the shown message for an empty list.
        get => EmptyListMsg;
        set => EmptyListMsg = value;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SettingsStringForColumns { get; set; } = null!;

    public override IEnumerable Objects
    {
        get => base.Objects;
        set
        {
            // Track currently selected index
            int selectedIndex = SelectedIndex;

            // Set the new objects
            base.Objects = value;

            // Handle maintaining per-row selection
            if (MaintainRowSelection && value is IList collection && collection.Count > 0)
            {
                // Index is clamped to the new list: none selected becomes 0, and 7 on a 5-item
                // list becomes 4. Only IList values with items are handled.
                if (selectedIndex == -1)
                {
                    selectedIndex = 0;
                }
                else if (selectedIndex >= collection.Count)
                {
                    selectedIndex = collection.Count - 1;
                }

                SelectedIndex = selectedIndex;
            }
        }
    }

    public AfObjectListView() : base()
    {
        DoubleBuffered = true;
    }
    /// <summary>
    /// Returns the selected list items (if highlited) or checked (if checkbox option)
    /// </summary>
    /// <typeparam name="T">Type of requested items</typeparam>
    /// <returns>List of selected objects</returns>
    public List<T> GetSelectedObjectList<T>()
    {
        return SelectedObjects.OfType<T>().ToList();
    }

    /// <summary>
    /// Returns all the list items
    /// </summary>
    /// <typeparam name="T">Type of requested items</typeparam>
    /// <returns>List of objects</returns>
    public List<T> GetObjectList<T>()
    {
        return Objects.OfType<T>().ToList();
    }

    /// <summary>
    /// Return the total number of items in the listview.
    /// </summary>
    /// <returns>Number of rows in the listview</returns>
    public int GetObjectCount()
    {
        int count = 0;
        // Counts by enumeration because Objects is only an IEnumerable.
        foreach (object _ in Objects)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// Selects or unselects rows / checkboxes.
    /// </summary>
    /// <param name="mode">Selection mode</param>
    public void SelectRows(AfDataListView.SelectMode mode)
    {
        if (CheckBoxes)
        {
            foreach (object rowObject in Objects)
            {
                switch (mode)
                {
                    case AfDataListView.SelectMode.Invert:
                        ToggleCheckObject(rowObject);
                        break;

                    case AfDataListView.SelectMode.All:
                        CheckObject(rowObject);
                        break;

                    default:
                        UncheckObject(rowObject);
                        break;
                }
            }
        }
        else
        {
            switch (mode)
            {
                case AfDataListView.SelectMode.Invert:
                    IList selectedItems = SelectedObjects;
                    IEnumerable allItems = Objects;
                    List<object> invertedObjects = [];
                    foreach (object rowObject in allItems)
                    {
                        // Contains is linear, so inverting n rows costs about n times the selected
                        // count.
                        if (!selectedItems.Contains(rowObject))
                        {
                            invertedObjects.Add(rowObject);
                        }
                    }
                    SelectedObjects = invertedObjects;
                    break;

                case AfDataListView.SelectMode.All:
                    SelectAll();
                    break;

                default:
                    SelectedObjects = new List<object>();
                    break;
            }
        }
    }

    /// <summary>
    /// Saves the layout of columns to a Base64 string.
    /// </summary>
    /// <returns>Base64 string representing the state.</returns>
    public string SaveStateString()
    {
        string state = Convert.ToBase64String(SaveState());
        return state;
    }

    /// <summary>
    /// Override SaveState to serialize the column layout as JSON instead of
    /// the default binary serialization.
    /// </summary>
    public override byte[] SaveState()
    {
        // Layout is stored as JSON keyed by AspectName, so columns without an aspect name are not
        // saved.
        AfObjectListViewState olvState = new()
        {
            VersionNumber = 1,
            CurrentView = View,
        };

        if (PrimarySortColumn != null)
        {
            olvState.SortColumnAspectName = PrimarySortColumn.AspectName;
        }
        olvState.LastSortOrder = PrimarySortOrder;
        olvState.IsShowingGroups = ShowGroups;

        // Columns never shown yet have LastDisplayIndex -1, so the current DisplayIndex is copied
        // to all of them first.
        if (AllColumns.Count > 0 && AllColumns[0].LastDisplayIndex == -1)
        {
            foreach (OLVColumn col in AllColumns)
            {
                col.LastDisplayIndex = col.DisplayIndex;
            }
        }

        foreach (OLVColumn col in AllColumns)
        {
            string aspectName = col.AspectName;
            if (!string.IsNullOrEmpty(aspectName))
            {
                bool isVisible = col.IsVisible;
                int displayIndex = col.LastDisplayIndex;
                int width = col.Width;
                Tuple<bool, int, int> orderDef = new(isVisible, displayIndex, width);
                // Duplicate aspect names throw here because Add rejects an existing key.
                olvState.HmVisibleIndexWidthByAspect.Add(aspectName, orderDef);
            }
        }

        byte[] data = JsonSerializer.SerializeToUtf8Bytes(olvState);
        return data;
    }

    /// <summary>
    /// Checks that the state can be read as a JSON serialized structure.
    /// </summary>
    /// <param name="state">Byte array containing the serialized state.</param>
    public override bool RestoreState(byte[] state)
    {
        // Empty or null data returns false; otherwise the result only reports whether the JSON
        // parses, and the parsed layout is not applied to the columns.
        if (state is null || state.Length == 0)
        {
            return false;
        }

        try
        {
            JsonSerializer.Deserialize<AfObjectListViewState>(state);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
    /// <summary>
    /// Restores the layout of columns from a string.
    /// </summary>
    /// <param name="state">The string previously created by SaveState.</param>
    public void RestoreStateString(string state)
    {
        if (state.Length > 0)
        {
            // FromBase64String throws on text that is not valid Base64; an empty string is
            // skipped.
            byte[] data = Convert.FromBase64String(state);
            RestoreState(data);
        }
    }

    public void RefreshAllObjects()
    {
        // Convert Objects to a List<object> and skip nulls
        List<object> safe = [];
        // Nulls are dropped because they cannot be refreshed as row objects.
        IEnumerator? enumerator = Objects?.GetEnumerator();
        if (enumerator != null)
        {
            while (enumerator.MoveNext())
            {
                object current = enumerator.Current;
                if (current != null)
                {
                    safe.Add(current);
                }
            }
        }
        RefreshObjects(safe);
    }
}
