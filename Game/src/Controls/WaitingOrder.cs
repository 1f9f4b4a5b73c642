/*
 * Holds a deferred command: the sending objects, the action to run, its command arrow and optional
 * target feedback. The constructor shows the arrow as valid and prominent. SendOrder destroys the
 * arrow, removes the feedback, then runs the action. CancelOrder does the same cleanup without
 * running the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtarex.Engine;

namespace Game.Controls
{
	public class WaitingOrder
	{
		private Action action;
		private CommandArrowComponent commandArrow;
		private GameObject feedback;
		private List<GameObject> senders;

		public WaitingOrder(List<GameObject> senders, Action action, CommandArrowComponent commandArrow, GameObject targetFeedback)
		{
			this.senders = senders;
			this.action = action;
			this.commandArrow = commandArrow;
			this.feedback = targetFeedback;
			this.commandArrow.Valid = true;
			this.commandArrow.Visible = true;
			this.commandArrow.SetLowProfile(false);
		}

		public void SendOrder()
		{
			commandArrow.GameObject.Destroy();
			commandArrow = null;
			
			RemoveFeedback();
			
			action();
		}

		public void CancelOrder()
		{
			commandArrow.GameObject.Destroy();
			commandArrow = null;

			RemoveFeedback();
		}

		private void RemoveFeedback()
		{
			if (feedback != null)
			{
				// Feedback with an end-trigger component is asked to finish its effect, and any
				// other feedback is destroyed at once.
				IVfxEndTrigger fb = feedback.Components.FirstOrDefault(x => x is IVfxEndTrigger) as IVfxEndTrigger;
				if (fb != null)
					fb.TriggerEnd();
				else
					feedback.Destroy();

				feedback = null;
			}
		}

		public List<GameObject> OrderSenders
		{
			get
			{
				return senders;
			}
		}
	}
}
