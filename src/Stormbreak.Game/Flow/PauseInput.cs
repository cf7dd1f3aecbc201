/*
 * Turns a pause or cancel press into the OnBack callback, consuming the event first.
 */
using System;
using Godot;

namespace Stormbreak.Game.Flow;

public partial class PauseInput : Node
{
	public Action OnBack;

	public override void _Ready()
	{
		// Always mode keeps this node receiving input while the tree is paused.
		ProcessMode = ProcessModeEnum.Always;
	}

	public override void _UnhandledInput(InputEvent ev)
	{
		if (ev.IsActionPressed(Bindings.Pause) || ev.IsActionPressed("ui_cancel"))
		{
			GetViewport().SetInputAsHandled();
			OnBack?.Invoke();
		}
	}

}
