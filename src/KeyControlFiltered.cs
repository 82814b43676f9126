using System;

namespace KeyControl
{
	/// <summary>
	/// An instance of this class generates and listens to keyboard events.
	/// An instance of this class can withstand excessive event input by 
	///	limiting the amount of event inputs (= event thinning).	
	/// This class is helpful when event processing has so heavy overload 
	///	that it interferes with normal operation.
	/// </summary>
	/// <remarks>
	/// This class has an event thinning function.
	/// The amount of events accepted is limited by the value (event thinning parameter=n ).
	/// Every n-th input event is accepted, and other ones are refused.
	/// For example, if the event thinning parameter is set to 10, an event input of 100
	/// will be exected to accept events ten times.
	/// Note that other kinds of keyboard events are not affected by event thinning.
	/// </remarks>
	public class KeyControlFiltered : KeyControl
	{
		// Delegates and corresponding events
		public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);
		public delegate void ButtonEventHandler(object sender, EventArgs e);
		public delegate void RotateEventHandler(object sender, RotateEventArgs e);
		public delegate void LedEventHandler(object sender, LedEventArgs e);
		private delegate void RawEventHandler(object sender, RawEventArgs e);
		private event DeviceEventHandler              deviceEvent;
		private event ButtonEventHandler              button1Event;
		private event ButtonEventHandler              button2Event;
		private event ButtonEventHandler              button3Event;
		private event ButtonEventHandler              button4Event;
		private event ButtonEventHandler              button5Event;
		private event ButtonEventHandler              button6Event;
		private event ButtonEventHandler              button7Event;
		private event ButtonEventHandler              button8Event;
		private event ButtonEventHandler              button9Event;
		private event ButtonEventHandler              button10Event;
		private event RotateEventHandler              rotateRightEvent;
		private event RotateEventHandler              rotateLeftEvent;
		private event LedEventHandler                 led1Event;
		private event DeviceEventHandler              settledDeviceEvent;
		private event ButtonEventHandler              settledButton1Event;
		private event ButtonEventHandler              settledButton2Event;
		private event ButtonEventHandler              settledButton3Event;
		private event ButtonEventHandler              settledButton4Event;
		private event ButtonEventHandler              settledButton5Event;
		private event ButtonEventHandler              settledButton6Event;
		private event ButtonEventHandler              settledButton7Event;
		private event ButtonEventHandler              settledButton8Event;
		private event ButtonEventHandler              settledButton9Event;
		private event ButtonEventHandler              settledButton10Event;
		private event RotateEventHandler              settledRotateRightEvent;
		private event RotateEventHandler              settledRotateLeftEvent;
		private event LedEventHandler                 settledLed1Event;
		public event DeviceEventHandler OnDeviceEvent
		{
			add
			{
				// Dispatch reads only the settled copy, so this handler is not called until
				// SettleEventHandler runs.
				deviceEvent += value;
			}

			remove
			{
				// A removal also refreshes the settled copy, so a removed handler stops being
				// called at once. An add does not: the new handler is only called once
				// SettleEventHandler has copied it.
				deviceEvent -= value;
				settledDeviceEvent = deviceEvent != null ? (DeviceEventHandler)deviceEvent.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton1Pressed
		{
			add
			{
				button1Event += value;
			}

			remove
			{
				button1Event -= value;
				settledButton1Event = button1Event != null ? (ButtonEventHandler)button1Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton2Pressed
		{
			add
			{
				button2Event += value;
			}

			remove
			{
				button2Event -= value;
				settledButton2Event = button2Event != null ? (ButtonEventHandler)button2Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton3Pressed
		{
			add
			{
				// Only the first subscriber is kept: while a handler is attached, further adds are
				// ignored until it is removed. Buttons 3 to 9 share this rule; buttons 1, 2 and 10
				// accept several handlers.
				if(button3Event == null)
					button3Event += value;
			}

			remove
			{
				button3Event -= value;
				settledButton3Event = button3Event != null ? (ButtonEventHandler)button3Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton4Pressed
		{
			add
			{
				if(button4Event == null)
					button4Event += value;
			}

			remove
			{
				button4Event -= value;
				settledButton4Event = button4Event != null ? (ButtonEventHandler)button4Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton5Pressed
		{
			add
			{
				if(button5Event == null)
					button5Event += value;
			}

			remove
			{
				button5Event -= value;
				settledButton5Event = button5Event != null ? (ButtonEventHandler)button5Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton6Pressed
		{
			add
			{
				if(button6Event == null)
					button6Event += value;
			}

			remove
			{
				button6Event -= value;
				settledButton6Event = button6Event != null ? (ButtonEventHandler)button6Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton7Pressed
		{
			add
			{
				if(button7Event == null)
					button7Event += value;
			}

			remove
			{
				button7Event -= value;
				settledButton7Event = button7Event != null ? (ButtonEventHandler)button7Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton8Pressed
		{
			add
			{
				if(button8Event == null)
					button8Event += value;
			}

			remove
			{
				button8Event -= value;
				settledButton8Event = button8Event != null ? (ButtonEventHandler)button8Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton9Pressed
		{
			add
			{
				if(button9Event == null)
					button9Event += value;
			}

			remove
			{
				button9Event -= value;
				settledButton9Event = button9Event != null ? (ButtonEventHandler)button9Event.Clone() : null;
			}
		}

		public event ButtonEventHandler OnButton10Pressed
		{
			add
			{
				button10Event += value;
			}

			remove
			{
				button10Event -= value;
				settledButton10Event = button10Event != null ? (ButtonEventHandler)button10Event.Clone() : null;
			}
		}

		public event RotateEventHandler OnRotateRight
		{
			add
			{
				rotateRightEvent += value;
			}

			remove
			{
				rotateRightEvent -= value;
				settledRotateRightEvent = rotateRightEvent != null ? (RotateEventHandler)rotateRightEvent.Clone() : null;
			}
		}

		public event RotateEventHandler OnRotateLeft
		{
			add
			{
				rotateLeftEvent +=value;
			}

			remove
			{
				rotateLeftEvent -= value;
				settledRotateLeftEvent = rotateLeftEvent != null ? (RotateEventHandler)rotateLeftEvent.Clone() : null;
			}
		}

		public event LedEventHandler OnLed1SetOn
		{
			add
			{
				led1Event += value;
			}

			remove
			{
				led1Event -= value;
				settledLed1Event = led1Event != null ? (LedEventHandler)led1Event.Clone() : null;
			}
		}

		// Event thining for the class KeyControlFiltered
		protected KeyFilter filter;

		/// <summary>
		/// The constructor for key input.
		/// In default case (without thinning parameter),
		/// every input event is received.
		/// For example, if the hardware keys are used three times,
		/// all three events are received.
		/// </summary>
		/// <param name="receiver">The control that receives hardware key events.</param>
		public KeyControlFiltered(System.Windows.Forms.Control receiver) :
		this(receiver, 1)
		{}

		/// <summary>
		/// The constructor for key input.
		/// Event thinning (only for button and rotation events) can be executed.
		/// </summary>
		/// <param name="receiver">
		/// The control that receives hardware key events.
		/// </param>
		/// <param name="thinningParam">
		/// The parameter for event thinning.
		/// Every nth input event is accepted.
		/// If thinningParam is set to 25, one twenty fifth of input evnets will be passed.
		/// </param>
		public KeyControlFiltered(System.Windows.Forms.Control receiver, uint thinningParam) :
		base(receiver)
		{
			// thinningParam n passes every n-th button or rotation input. For example, with n =
			// 25, 100 inputs give 4 events. With n = 1, every input passes.
			filter = new KeyFilter(thinningParam);
			// The filter does not raise events itself. It calls back here for each accepted input
			// and for starting or stopping the base timer.
			filter.OnEventRequested += 
				new KeyFilter.RequestEventEventHandler(this.MediateEventRequest);
			filter.OnTimerRequested +=
				new KeyFilter.RequestTimerEventHandler(this.MediateTimerRequest);
			
			// Enable starting
			EnableKeyInput();
		}

		#region Abstract Method Overrides
		/// <summary>
		/// Copies every live subscriber list into the settled field that dispatch actually reads.
		/// An event with no subscribers becomes null, and dispatch then skips it.
		/// </summary>
		protected override void SettleEventHandler()
		{
			// The same pattern applies to each line below: a null list stays null, otherwise the
			// settled field gets its own copy.
			settledDeviceEvent				= deviceEvent != null ? (DeviceEventHandler)deviceEvent.Clone() : null;
			settledButton1Event				= button1Event != null ? (ButtonEventHandler)button1Event.Clone() : null;
			settledButton2Event				= button2Event != null ? (ButtonEventHandler)button2Event.Clone() : null;
			settledButton3Event				= button3Event != null ? (ButtonEventHandler)button3Event.Clone() : null;
			settledButton4Event				= button4Event != null ? (ButtonEventHandler)button4Event.Clone() : null;
			settledButton5Event				= button5Event != null ? (ButtonEventHandler)button5Event.Clone() : null;
			settledButton6Event				= button6Event != null ? (ButtonEventHandler)button6Event.Clone() : null;
			settledButton7Event				= button7Event != null ? (ButtonEventHandler)button7Event.Clone() : null;
			settledButton8Event				= button8Event != null ? (ButtonEventHandler)button8Event.Clone() : null;
			settledButton9Event				= button9Event != null ? (ButtonEventHandler)button9Event.Clone() : null;
			settledButton10Event			= button10Event != null ? (ButtonEventHandler)button10Event.Clone() : null;
			settledRotateRightEvent			= rotateRightEvent != null ? (RotateEventHandler)rotateRightEvent.Clone() : null;
			settledRotateLeftEvent			= rotateLeftEvent != null ? (RotateEventHandler)rotateLeftEvent.Clone() : null;
			settledLed1Event				= led1Event != null ? (LedEventHandler)led1Event.Clone() : null;
		}

		/// <summary>
		/// Only button, rotate, device-detection and the timer tick go through the thinning filter.
		/// LED input is raised on every call, and unknown keys are dropped.
		/// </summary>
		protected override void HandleKeyInput(uint key, uint action, uint param)
		{
			switch (key)
			{
				// Device detection key is the same as Light#1.
				// Since Light#1 actually has two roles as device detection and LED control,
				// both functions are implemented in one class. 
				case KeyDefs.KEY_DEVICE :
					// Device detection is also passed to the filter, like a button or rotation
					// input, before the unthinned device event is raised.
					HandleButtonAndRotate(key, action, param);
					if (settledDeviceEvent != null )
						eventInvoker.InvokeEvent(
							this.settledDeviceEvent,
							new DeviceEventArgs(param));
					break;
				case KeyDefs.KEY_BUTTON :
				case KeyDefs.KEY_ROTATE :
				// The timer tick is only passed to the filter; HandleFilteredButtonEvent has no
				// case for it, so it never reaches a subscriber.
				case KeyDefs.KEY_TIMER :
					HandleButtonAndRotate(key, action, param);
					break;
				case KeyDefs.KEY_LED :
					if (settledLed1Event != null)
						eventInvoker.InvokeEvent(
							settledLed1Event,
							new LedEventArgs(action == KeyDefs.KEY_LED_ON));
					break;
				default :
					break;
			}
		}
		#endregion

		protected void HandleButtonAndRotate(uint key,uint action,uint param)
		{
			// Delegate KeyFilter class the following process
			filter.Input(key, action, param);
		}

		/// <summary>
		/// Called by the filter for each accepted input. The raw values are wrapped and sent
		/// through eventInvoker, so subscribers are called the same way as the unfiltered device
		/// and LED events.
		/// </summary>
		protected void MediateEventRequest(uint key, uint action, uint param)
		{
			eventInvoker.InvokeEvent(
				new RawEventHandler(this.HandleFilteredButtonEvent),
				new RawEventArgs(key, action, param)
				);
		}

		/// <summary>
		/// Maps accepted raw input to the typed events. For buttons, Param selects the button. For
		/// rotation, Action gives the direction and Param carries the amount. Combinations that
		/// match no case are dropped.
		/// </summary>
		private void HandleFilteredButtonEvent(Object sender, RawEventArgs e)
		{
			switch(e.Key)
			{
				case KeyDefs.KEY_BUTTON :
					switch( e.Param )
					{
						case KeyDefs.KEY_BUTTON_1 :
							this.HandleButtonEvent(
								this.settledButton1Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_2 :
							this.HandleButtonEvent(
								this.settledButton2Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_3 :
							this.HandleButtonEvent(
								this.settledButton3Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_4 :
							this.HandleButtonEvent(
								this.settledButton4Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_5 :
							this.HandleButtonEvent(
								this.settledButton5Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_6 :
							this.HandleButtonEvent(
								this.settledButton6Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_7 :
							this.HandleButtonEvent(
								this.settledButton7Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_8 :
							this.HandleButtonEvent(
								this.settledButton8Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_9 :
							this.HandleButtonEvent(
								this.settledButton9Event,
								sender,
								new EventArgs());
							break;
						case KeyDefs.KEY_BUTTON_10 :
							this.HandleButtonEvent(
								this.settledButton10Event,
								sender,
								new EventArgs());
							break;
						default :
							break;
					}
					break;
				case KeyDefs.KEY_ROTATE :
					switch (e.Action)
					{
						case KeyDefs.KEY_ROTATE_UP :
							this.HandleRotateEvent(
								this.settledRotateRightEvent,
								sender,
								new RotateEventArgs(e.Param));
							break;
						case KeyDefs.KEY_ROTATE_DOWN :
							this.HandleRotateEvent(
								this.settledRotateLeftEvent,
								sender,
								new RotateEventArgs(e.Param));
							break;
						default :
							break;
					}
					break;
				default :
					break;
			}
		}
	
		private void HandleButtonEvent(
			ButtonEventHandler handler,
			Object sender,
			EventArgs args)
		{
			// Nothing is raised after disposal or when the event has no settled subscribers.
			if(this.disposed || handler == null)
				return;

			handler(sender, args);
		}

		private void HandleRotateEvent(
			RotateEventHandler handler,
			Object sender,
			RotateEventArgs args)
		{
			// Nothing is raised after disposal or when the event has no settled subscribers.
			if(this.disposed || handler == null)
				return;

			handler(sender, args);
		} 

		/// <summary>
		/// Called by the filter: true arms the control thread's timer, and false cancels it.
		/// </summary>
		protected void MediateTimerRequest(bool on)
		{
			if( on )
				controlThread.SetTimer();
			else
				controlThread.CancelTimer();
		}

		/// <summary>
		/// The class for event that is caused by a device status report.
		/// </summary>
		public class DeviceEventArgs : System.EventArgs
		{
			/// <summary>
			/// Holds the raw status value passed to the constructor.
			/// </summary>
			private readonly uint deviceStatus;

			/// <summary>
			/// The constructor
			/// </summary>
			/// <param name="initDeviceStatus">
			/// Can be one of KeyDefs.KEY_DEVICE_OPENED, KEY_DEVICE_LOST or KEY_DEICEV_ERROR.
			/// </param>
			public DeviceEventArgs(uint initDeviceStatus)
			{
				deviceStatus = initDeviceStatus;
			}
			public uint DeviceStatus
			{
				get{return deviceStatus;}
			}
		}

		/// <summary>
		/// The class for event that is caused by the rotary knob.
		/// </summary>
		public class RotateEventArgs : System.EventArgs
		{
			readonly private uint rotateVal;

			/// <summary>
			/// The constructor
			/// </summary>
			/// <param name="initRotateVal">The incremental value of the rotation</param>
			public RotateEventArgs(uint initRotateVal)
			{
				rotateVal = initRotateVal;
			}

			public uint RotateVal
			{
				get{return rotateVal;}
			}
		}

		/// <summary>
		/// The class for event that is caused by changing LED#1 status.
		/// </summary>
		public class LedEventArgs : System.EventArgs
		{
			readonly private bool ledOn;

			/// <summary>
			/// The constructor
			/// </summary>
			/// <param name="initLedOn">
			/// Should be true if and only if the LED is on.
			/// </param>
			public LedEventArgs(bool initLedOn)
			{
				ledOn = initLedOn;
			}

			public bool LedOn
			{
				get{return ledOn;}
			}
		}

		/// <summary>
		/// Carries the unfiltered key, action and param from the filter to
		/// HandleFilteredButtonEvent.
		/// </summary>
		public class RawEventArgs: System.EventArgs
		{
			public readonly uint Key;
			public readonly uint Action;
			public readonly uint Param;
			public RawEventArgs(uint key, uint action, uint param)
			{
				this.Key = key;
				this.Action = action;
				this.Param = param;
			}
		}
	}
}
