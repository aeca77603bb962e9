using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CommonUI.Utility
{
	/// <summary>
	/// Ledger of open layout suspensions, kept per control outside the control
	/// itself, so that a suspension that is never resumed can be traced back to
	/// the call site that opened it.
	///
	/// A ConditionalWeakTable holds the ledger, so it lives exactly as long as the
	/// control and never keeps the control alive by itself.
	/// </summary>
	public static class RedrawSuspensions
	{
		/// <summary>
		/// One ledger per control, held weakly.
		/// </summary>
		private static readonly ConditionalWeakTable<Control, State> _states = new ConditionalWeakTable<Control, State>();

		/// <summary>
		/// Records that <paramref name="opener"/> has opened a suspension on the control.
		/// </summary>
		internal static void Enter(Control control, string opener)
		{
			// Creates the ledger on first use, so Enter never needs the control to be registered
			// beforehand.
			State state = _states.GetOrCreateValue(control);
			// Locks on the per-control ledger, so different controls never contend with each
			// other.
			lock (state)
			{
				state.Openers.Add(opener);
			}
		}

		/// <summary>
		/// Closes the most recent suspension on the control. Harmless when there is
		/// no matching <see cref="Enter"/>.
		/// </summary>
		internal static void Exit(Control control)
		{
			// TryGetValue is used rather than GetOrCreateValue, so an Exit with no earlier Enter
			// never allocates a ledger.
			if (!_states.TryGetValue(control, out State state))
			{
				return;
			}
			lock (state)
			{
				// An extra Exit is ignored, so the depth never goes below zero.
				if (state.Openers.Count > 0)
				{
					// Removes the newest opener (last in, first out), so a nested suspension
					// closes before the one that encloses it.
					state.Openers.RemoveAt(state.Openers.Count - 1);
				}
			}
		}

		/// <summary>
		/// Number of currently-open suspensions on a control.
		/// </summary>
		public static int DepthFor(Control control)
		{
			ArgumentNullException.ThrowIfNull(control);

			if (!_states.TryGetValue(control, out State state))
			{
				return 0;
			}
			lock (state)
			{
				return state.Openers.Count;
			}
		}

		/// <summary>
		/// Human summary of what a control is holding suspended: the depth and the
		/// call sites, oldest first.
		/// </summary>
		public static string Describe(Control control)
		{
			ArgumentNullException.ThrowIfNull(control);

			if (!_states.TryGetValue(control, out State state))
			{
				return "none";
			}
			string[] openers;
			lock (state)
			{
				if (state.Openers.Count == 0)
				{
					return "none";
				}
				// Copied inside the lock, so the string is built without holding it and is not
				// affected by a concurrent Enter or Exit.
				openers = state.Openers.ToArray();
			}
			// Example: two openers give "depth 2, held by A.Load:10 <- B.Init:42", listed oldest
			// first.
			return $"depth {openers.Length}, held by {string.Join(" <- ", openers)}";
		}

		/// <summary>
		/// "File.Member:line" from caller information.
		/// </summary>
		internal static string CallSite(string member, string file, int line)
		{
			// Example: "C:\src\Grid.cs", "Refresh", 88 gives "Grid.Refresh:88".
			return $"{Path.GetFileNameWithoutExtension(file)}.{member}:{line}";
		}

		/// <summary>
		/// Reference class, so that every Enter and Exit on a control lands on the
		/// same shared list.
		/// </summary>
		private sealed class State
		{
			public readonly List<string> Openers = new List<string>();
		}
	}
}
