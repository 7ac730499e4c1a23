/*
 * The contract a screen offers to the home page and full console: request events, console text
 * updates, and actions for RAM, input and players.
 */
using System;

namespace DorroZo;

/// <summary>
/// What the home page and the full-screen console need from whatever screen is showing.
/// </summary>
public interface IHomeScreen
{
	CommandsViewModel CommandPage { get; }

	/// <summary>
	/// The default body does nothing, so implementers can leave it out.
	/// </summary>
	void PrepareCommandList() { }

	/// <summary>Asks the page to give its input box keyboard focus.</summary>
	event Action? FocusInputRequested;

	event Action? FullConsoleRequested;
	event Action? OnlineRequested;

	/// <summary>Carries the text and the number of lines to drop from the front; a negative count replaces the whole log.</summary>
	event Action<string, int>? ConsoleChanged;

	string ConsoleLogText();

	void ApplyConsoleAppearance();

	void ApplyRam();
	void ShutdownProcess();
	void StopCollectingHomePlayers();

	void SendInputNow();
}
