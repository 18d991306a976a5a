/*
 * Boots the desktop app: it opens the log, then chains a language window into an update window
 * whose callback builds the main window.
 */
namespace SelbeVel.Self;

public class App : Avalonia.Application
{
	public const string ProgramId = "self";

	public override void Initialize() => Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load( this );

	public override void OnFrameworkInitializationCompleted()
	{
		// Other lifetimes skip logging and windows and only run base initialization.
		if ( ApplicationLifetime is
				Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop )
		{
			SelbeVel.Core.Log.Open( ProgramId );
			SelbeVel.Ui.LanguageWindow.Start( desktop, ProgramId, "SelbeVel", () =>
				SelbeVel.Ui.UpdateWindow.Start( desktop, "SelbeVel", SelbeVel.Core.Updater.VersionText, ProgramId, true,
					static () => OpenMain() ) );
		}
		base.OnFrameworkInitializationCompleted();
	}

	private static Views.MainWindow OpenMain()
	{
		ViewModels.SelfViewModel m = new();
		SelfController c = new( m );
		Views.MainWindow w = new() { DataContext = m };
		// The window and controller share one view model, m, as DataContext.
		c.Attach( w );
		c.Start();
		return w;
	}
}
