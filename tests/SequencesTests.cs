/*
 * Tests the sequence scripting layer. SequenceReflection finds members marked [Scriptable] by name
 * and converts the values it is given to the member's type. MethodBlock wraps one method and
 * exposes that method's EventOut parameter as a named output, which fires only when the method
 * triggers it. StateMachine raises its events in a fixed order on Start and on each ChangeState.
 */
using System;
using System.Collections.Generic;
using Ixtarex.Sequences;
using Xunit;

namespace Tests
{
	public class SequencesTests
	{
		/// <summary>
		/// Add is private but marked [Scriptable], so reflection still reaches it. Its result
		/// depends on Step being set first: with Step 3 and amount 2, Total becomes 6.
		/// </summary>
		class Counter
		{
			public int Total;

			[Scriptable]
			public int Step { get; set; }

			[Scriptable]
			void Add(int amount) { Total += amount * Step; }

			public void NotScriptable() { Total = -1; }
		}

		class Popup
		{
			public MethodBlock.EventOut Pending;

			[Scriptable]
			public void Show(string title, MethodBlock.EventOut end) { Pending = end; }
		}

		[Fact]
		public void ScriptableMembersAreFoundAndReachedByNameOthersAreNot()
		{
			var counter = new Counter();
			var reflection = SequenceReflection.Instance;

			// The string "3" is converted to the int property type.
			reflection.SetValue(counter, "Step", "3");
			// The double 2.0 is converted to the int parameter.
			reflection.Invoke(counter, "Add", 2.0);

			Assert.Equal(6, counter.Total);
			Assert.Equal(3, reflection.GetValue(counter, "Step"));
			// Members without [Scriptable] are not listed, and invoking them throws.
			Assert.Empty(reflection.GetMembers(typeof(Counter), "NotScriptable"));
			Assert.Throws<SequenceException>(() => reflection.Invoke(counter, "NotScriptable"));
			// An argument that cannot be converted also throws, rather than calling Add.
			Assert.Throws<SequenceException>(() => reflection.Invoke(counter, "Add", "not a number"));
		}

		[Fact]
		public void MethodBlockPassesItsOutputAndGoesOnWhenTheMethodTriggersIt()
		{
			var popup = new Popup();
			// The EventOut parameter "end" of Show becomes the block's output of that name.
			var block = new MethodBlock(popup, "Show");
			int ended = 0;
			block.GetOutput("end").Triggered += (s, e) => ended++;

			// Call fills only the title. The end output waits until Popup fires the stored
			// EventOut.
			block.Call("Hello");
			Assert.Equal(0, ended);

			popup.Pending.Trigger();
			Assert.Equal(1, ended);
		}

		[Fact]
		public void StateMachineSwitchesStatesAndRaisesItsEventsInOrder()
		{
			var machine = new StateMachine(null);
			var seen = new List<string>();
			machine.SequenceStart += (s, e) => seen.Add("start");
			machine.ChangingState += (s, e) => seen.Add("changing " + e.OldState + ">" + e.NewState);
			machine.ExitState += (s, e) => seen.Add("exit " + e.OldState);
			machine.EnterState += (s, e) => seen.Add("enter " + machine.State);
			machine.PostEnterState += (s, e) => seen.Add("post " + e.NewState);

			machine.Start();
			machine.ChangeState("Idle");
			machine.ChangeState("Attack");

			Assert.Equal("Attack", machine.State);
			// The first change has an empty old state, so it raises no exit event. Later changes
			// raise exit after changing and before enter.
			Assert.Equal(new[] {
				"start",
				"changing >Idle", "enter Idle", "post Idle",
				"changing Idle>Attack", "exit Idle", "enter Attack", "post Attack" }, seen);
		}
	}
}
