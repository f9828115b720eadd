/*
 * Keeps one trial notice state and mirrors it onto every toolbar whose template has been applied.
 * Each toolbar's template event registers it in a weak list and gives it a lazily made trial bar.
 * Each state change or new callback replays the state on all live toolbars, pruning collected
 * ones.
 */
using MelsaRa.License.RegWizardLib.UI.Controls;
using MelsaRa.Shared.Lib.UI.Controls;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace MelsaRa.SafeErase.WinApp.Licensing;

/// <summary>
/// WPF TrialBar integration for the AppToolbarControl.
/// </summary>
sealed class TrialBarHost : ITrialNotice
{
	bool _showTrialBar, _hasExpired;
	int _daysLeft;
	Action _launchRegWizard;
	/// <summary>
	/// Weak references let toolbars be collected, and dead entries are removed during each scan.
	/// </summary>
	readonly List<WeakReference<AppToolbarControl>> _headers = new();
	/// <summary>
	/// Each toolbar gets one bar, created on its first Apply and dropped along with the toolbar.
	/// </summary>
	readonly ConditionalWeakTable<AppToolbarControl, TrialBar2Control> _bars = new();

	public TrialBarHost()
	{
		AppToolbarControl.TemplateApplied += OnHeaderTemplateApplied;
	}

	public Action LaunchRegWizardCallback
	{
		get => _launchRegWizard;
		set
		{
			_launchRegWizard = value;
			ApplyToAll();
		}
	}

	public void ShowDaysLeft(int daysLeft)
	{
		_showTrialBar = true;
		_hasExpired = false;
		_daysLeft = daysLeft;
		ApplyToAll();
	}

	public void ShowExpired()
	{
		_showTrialBar = true;
		_hasExpired = true;
		_daysLeft = 0;
		ApplyToAll();
	}

	public void HideNotice()
	{
		_showTrialBar = false;
		_hasExpired = false;
		ApplyToAll();
	}

	void OnHeaderTemplateApplied(object sender, EventArgs e)
	{
		if (sender is not AppToolbarControl header)
			return;

		// unique ends true when the sender is already listed, so a reapplied template does not add
		// it twice.
		var unique = false;
		for (int i = _headers.Count - 1; i >= 0; i--)
		{
			if (!_headers[i].TryGetTarget(out var knownHeader))
			{
				_headers.RemoveAt(i);
			}
			else if (knownHeader == header)
			{
				unique = true;
			}
		}

		if (!unique)
		{
			_headers.Add(new(header));
		}

		Apply(header);
	}

	void Apply(AppToolbarControl header)
	{
		var bar = _bars.GetValue(header, _ => new TrialBar2Control
		{
			MaxWidth = 480,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Center,
			Visibility = Visibility.Collapsed
		});

		bar.LaunchRegWizardCallback = _launchRegWizard;

		if (_showTrialBar)
		{
			bar.SetDaysLeft(_daysLeft);
			if (_hasExpired)
			{
				bar.HasExpired = true;
			}
		}

		bar.Visibility = _showTrialBar ? Visibility.Visible : Visibility.Collapsed;
		// When hidden, the bar is detached from the toolbar's corner slot, not only collapsed.
		header.CornerContent = _showTrialBar ? bar : null;
	}

	void ApplyToAll()
	{
		for (int i = _headers.Count - 1; i >= 0; i--)
		{
			if (!_headers[i].TryGetTarget(out var header))
			{
				_headers.RemoveAt(i);
				continue;
			}

			Apply(header);
		}
	}
}
