using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TorvoTor.Certificate;
using TorvoTor.Views.Controls;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace TorvoTor.Views
{
	public partial class CertificateWindow : Window
	{
		/// <summary>
		/// Continuations run asynchronously so that code awaiting SignInChosen does not run inline
		/// inside the click or close handler that completes it. Both handlers use TrySetResult, so
		/// whichever comes first decides the result.
		/// </summary>
		private readonly TaskCompletionSource<bool> _signIn = new(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly Func<string, string> _localize = key => key;
		private readonly Dictionary<CertificateStage, int> _index = new();
		private bool _signingIn;
		private bool _finished;

		public event EventHandler? CancelRequested;

		public ObservableCollection<StepItem> Steps { get; } = new();
		public string TitleText { get; } = string.Empty;
		public string SubText { get; } = string.Empty;
		public string LevelText { get; } = string.Empty;
		public string IntroText { get; } = string.Empty;
		public string SignInText { get; } = string.Empty;
		public string CancelText { get; } = string.Empty;
		public string CloseText { get; } = string.Empty;

		public CertificateWindow()
		{
			InitializeComponent();
		}

		public CertificateWindow(string tvName, Interfaces.CertificatePrivilegeLevel level,
			Func<string, string> localize) : this()
		{
			_localize = localize;
			TitleText = localize("lblStepCertificate");
			SubText = string.Format(localize("certSheetFor"), tvName);
			LevelText = localize(CertificateStages.LevelKey(level));
			IntroText = localize("certSheetIntro");
			SignInText = localize("lblSignInWithSamsung");
			CancelText = localize("lblCancel");
			CloseText = localize("btn_Close");

			foreach (var step in StepList.Build(CertificateStages.Steps.Select(s => localize(s.TextKey)), true))
				Steps.Add(step);
			// The index follows the order of CertificateStages.Steps, which is the same order
			// Steps was built from.
			for (var i = 0; i < CertificateStages.Steps.Length; i++)
				_index[CertificateStages.Steps[i].Stage] = i;

			// The current step explains what a click there will open - knowing
			// the page before it appears is the point of saying so.
			Steps[_index[CertificateStage.SigningIn]].Detail =
				localize("certStageSignInHintBrowser");
			StepList.SetCurrent(Steps, _index[CertificateStage.SigningIn]);

			DataContext = this;
			Closed += OnClosed;
		}

		/// <summary>
		/// Completes when the person chooses how to reach Samsung. The page
		/// moves past the sign-in step as on its own, so this has to wait for
		/// the click itself rather than following whatever stage is current -
		/// signing in directly gets no further stage report at all.
		/// </summary>
		public Task<bool> SignInChosen => _signIn.Task;

		public void SetStage(CertificateStage stage)
		{
			// Done has no row of its own. It maps to one past the last index so that every step
			// shows as passed.
			var active = stage == CertificateStage.Done ? Steps.Count : _index[stage];

			// Leaving the sign-in step clears the waiting state. A later close is then not
			// reported as a cancelled sign-in.
			if (active > _index[CertificateStage.SigningIn])
			{
				_signingIn = false;
				CancelWaitButton.IsVisible = false;
				Steps[_index[CertificateStage.SigningIn]].Detail = null;
			}

			StepList.SetCurrent(Steps, active);
		}

		public void Report(string message)
		{
			// If no step is active, for example after Done, the message is dropped.
			var current = Steps.FirstOrDefault(s => s.IsActive);
			if (current != null) current.Detail = message;
		}

		public void Fail(string message)
		{
			_signingIn = false;
			StepList.Fail(Steps, message);
			SignInButtons.IsVisible = false;
			CancelWaitButton.IsVisible = false;
			CloseButton.IsVisible = true;
		}

		public async Task FinishAsync()
		{
			// Mark the window as resolved rather than cancelled - closing does
			// not report a result otherwise, and the result is what says whether
			// the TV needs re-adding.
			_finished = true;
			SetStage(CertificateStage.Done);
			// The pause keeps the completed list visible briefly before the window closes.
			await Task.Delay(700);
			Close();
		}

		private void OnSignInClick(object? sender, RoutedEventArgs e)
		{
			_signingIn = true;
			SignInButtons.IsVisible = false;
			CancelWaitButton.IsVisible = true;
			Steps[_index[CertificateStage.SigningIn]].Detail =
				_localize("certStageSignInWaiting");
			_signIn.TrySetResult(true);
		}

		private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

		private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

		private void OnClosed(object? sender, EventArgs e)
		{
			// If the window closes before any click, this gives false so the awaiter is not left
			// waiting. After a click it does nothing.
			_signIn.TrySetResult(false);

			// Only a sign-in that was cancelled mid-wait is reported; the rest
			// surface their own outcome through Fail.
			if (_signingIn && !_finished) CancelRequested?.Invoke(this, EventArgs.Empty);
		}
	}
}
