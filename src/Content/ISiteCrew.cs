/*
 * Initialize takes info and warning callbacks; Update, Tick and Cleanup drive the crew, and
 * ActiveCount reports its size.
 */
using System;
using Based.Core;

namespace Based.Content;

// One upgrade's site crew. The owner passes it the stage and the phase.
internal interface ISiteCrew
{
	void Initialize(Action<string> info, Action<string> warn);
	void Update(UpgradeStage stage, string phase);
	void Tick();
	void Cleanup();
	int ActiveCount { get; }
}
