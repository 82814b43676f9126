/*
 * Filters key module events before passing them on. Each raw (key, action, param) triple is turned
 * into one input code for the key it concerns and another code for every other key. Twelve small
 * state machines, two for the rotary directions and ten for the buttons, must all accept their
 * input before any of them moves. Only then does each machine step in index order, and its action
 * flags become forwarded events, timer on or off requests, and updates to a rotation count that
 * both rotary machines share. Timer ticks come back in through Input as KEY_TIMER events, which
 * drive released buttons and rotation runs onward.
 */
using System;

namespace KeyControl
{
    public class KeyFilter
    {
        // key code
        private const int   INDEX_ROTATE_R  = 0;    // index for rotate up key code
        private const int   INDEX_ROTATE_L  = 1;    // index for rotate down key code
        private const int   INDEX_BUTTON_1  = 2;    // index for button 1 key code
        private const int   INDEX_BUTTON_2  = 3;    // index for button 2 key code
        private const int   INDEX_BUTTON_3  = 4;    // index for button 3 key code
        private const int   INDEX_BUTTON_4  = 5;    // index for button 4 key code
        private const int   INDEX_BUTTON_5  = 6;    // index for button 5 key code
        private const int   INDEX_BUTTON_6  = 7;    // index for button 6 key code
        private const int   INDEX_BUTTON_7  = 8;    // index for button 7 key code
        private const int   INDEX_BUTTON_8  = 9;    // index for button 8 key code
        private const int   INDEX_BUTTON_9  = 10;   // index for button 9 key code
        private const int   INDEX_BUTTON_10 = 11;   // index for button 10 key code
        /// <summary>
        /// Equal to the highest index, so the array is sized INDEX_LAST + 1 and the loops run up to
        /// and including it.
        /// </summary>
        private const int   INDEX_LAST      = 11;   // last index

        // status code
        private const uint  STAT_IDLE       = 0;    // idle
        private const uint  STAT_PRESSED    = 1;    // pressed
        private const uint  STAT_RELEASED   = 2;    // released
        private const uint  STAT_REJECTING  = 3;    // rejecting
        private const uint  STAT_ROTATE_1   = 1;    // first rotating
        private const uint  STAT_ROTATE_2   = 2;    // second rotating
        private const uint  STAT_ROTATE_3   = 3;    // third rotating
        private const uint  STAT_ROTATE_4   = 4;    // fourth rotating

        // input code
        private const uint  INPUT_PRESS     = 0;    // key pressed
        private const uint  INPUT_RELEASE   = 1;    // key released
        private const uint  INPUT_O_PRESS   = 2;    // other key pressed
        private const uint  INPUT_O_RELEASE = 3;    // other key released
        private const uint  INPUT_ROTATE    = 4;    // rotate
        private const uint  INPUT_O_ROTATE  = 5;    // other rotate
        private const uint  INPUT_DEV_LOST  = 6;    // device lost
        private const uint  INPUT_TIMER     = 7;    // timer

        // acceptance code
        private const uint  ACCEPT          = 0;    // accept key event
        private const uint  REJECT          = 1;    // reject key event
        private const uint  IGNORE          = 2;    // ignore key event

        // action flag
        private const uint  ACTION_NOP      = 0;    // nop
        private const uint  ACTION_EVENT    = 1;    // generate event
        private const uint  ACTION_REQ_T    = 2;    // request timer on
        private const uint  ACTION_CANCEL_T = 4;    // request timer off
        private const uint  ACTION_INC_ACC  = 8;    // plus or minus 1 to accumulation value
        private const uint  ACTION_CLR_ACC  = 16;   // clear accumulation value
        private const uint  ACTION_UPDATE_ACC = 32; // refresh prev. accumulation value

	    /// <summary>
	    /// Forwarded events use the same (key, action, param) codes as the raw input.
	    /// </summary>
	    public delegate void    RequestEventEventHandler(uint key, uint action, uint param);
	    public delegate void    RequestTimerEventHandler(bool on);

	    /// <summary>
	    /// Either callback may stay null. TakeAction then skips that output but still applies the
	    /// state and count changes.
	    /// </summary>
	    protected RequestEventEventHandler  requestEvent    = null;
	    protected RequestTimerEventHandler  requestTimer    = null;

        public RequestEventEventHandler     OnEventRequested
        {
	        get 
            {
                return  requestEvent;
            }
	        set 
            {
                requestEvent = value;
            }
        }
	    public RequestTimerEventHandler     OnTimerRequested
        {
	        get 
            {
                return  requestTimer;
            }
            set 
            {
                requestTimer = value;
            }
        }

        /// <summary>
        /// One cell of a transition table: the verdict for an input in a state, the action flags to
        /// run, and the state to move to. Cells cannot change after construction, so many
        /// StatusTable objects can share one table.
        /// </summary>
        protected class StatusTableItem
        {
            protected readonly uint acceptance;
            protected readonly uint action;
            protected readonly uint nextStatus;

            public StatusTableItem(uint initAcceptance, uint initAction, uint initNextStatus)
            {
                acceptance	= initAcceptance;
                action		= initAction;
                nextStatus	= initNextStatus;
            }

            public uint Accepted
            {
                get
                {
                    return  acceptance;
                }
            }

            public uint Action
            {
                get
                {
                    return  action;
                }
            }

            public uint NextStatus
            {
                get
                {
                    return  nextStatus;
                }
            }
        }
        /// <summary>
        /// Current state of one key, stepping through a shared transition table indexed [state,
        /// input]. The state must stay below the row count and the input below 8, and the next
        /// states written in the tables keep it there.
        /// </summary>
        protected class StatusTable
        {
            protected StatusTableItem[,]    table;
            protected uint                  status;

            public StatusTable(StatusTableItem[,] initTable, uint initStatus)
            {
                table = initTable;
                status = initStatus;
            }

            /// <summary>
            /// Reads the verdict without moving, so Input can test every table before it changes
            /// any of them.
            /// </summary>
            public uint CheckAcceptance(uint input)
            {
                return  table[status, input].Accepted;
            }

            /// <summary>
            /// Reads the action from the current cell before overwriting status with that cell's
            /// next state, so the action belongs to the state being left.
            /// </summary>
            public uint Input(uint input)
            {
                uint    action = table[status, input].Action;
                status = table[status, input].NextStatus;

                return  action;
            }

            public uint Status
            {
                get
                {
                    return  status;
                }
            }
        }

        /// <summary>
        /// Button machine, with rows idle, pressed and released. A press moves from idle to
        /// pressed. While pressed, a second press is rejected, and other releases or rotations are
        /// ignored, so they are dropped. The release fires the event, requests the timer and moves
        /// to released. There all button input is dropped but rotation is accepted, and the next
        /// tick or a device loss cancels the timer and returns to idle. A device loss while pressed
        /// returns to idle with no event.
        /// </summary>
        protected StatusTableItem[,]  buttonTable;
        /// <summary>
        /// Rotate machine, with rows idle and ROTATE_1 to ROTATE_4. The first accepted step only
        /// requests the timer. Later steps in ROTATE_1 to ROTATE_3 fire an event and count. Ticks
        /// move 1 to 2, firing and counting once more, then 2 to 3 and 3 to 4, and in ROTATE_4 a
        /// tick ends the run. A step in ROTATE_4 snapshots the count and restarts at ROTATE_1. A
        /// step the other way, or a button release, drops the event while the run lasts. A button
        /// press or device loss ends the run.
        /// </summary>
        protected StatusTableItem[,]  rotateTable;
        /// <summary>
        /// The two rotate entries share rotateTable and the ten button entries share buttonTable,
        /// each entry holding its own state.
        /// </summary>
        protected StatusTable[]       keyStatusTables;

        /// <summary>
        /// Signed count of rotation steps and ticks since the last snapshot. Up-direction actions
        /// add 1 and the other direction subtracts 1. prevAccVal holds the snapshot whose magnitude
        /// rotate events carry.
        /// </summary>
        protected int           accVal;
        protected int           prevAccVal;
        
        /// <summary>
        /// Counts raw rotate events in either direction and wraps at thinningParam. Only the event
        /// that brings it back to 0 reaches the tables.
        /// </summary>
        protected uint          rotateCounter;
        protected readonly uint thinningParam;

        public KeyFilter(uint initThinningParam)
        {
            // Used as a modulus in Input, so it must be at least 1. With 1 every rotate event
            // passes, and with 4 only every fourth one does.
            thinningParam = initThinningParam;

            // status transit table for button
            buttonTable = new StatusTableItem[3, 8]
            {
                { 
                  // idle
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_PRESSED), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE),
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE),
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE),  
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE) 
                },
                { 
                  // pressed
                  new StatusTableItem(REJECT, ACTION_NOP,   STAT_PRESSED), 
                  new StatusTableItem(ACCEPT, ACTION_EVENT | ACTION_REQ_T, STAT_RELEASED), 
                  new StatusTableItem(REJECT, ACTION_NOP,   STAT_PRESSED), 
                  new StatusTableItem(IGNORE, ACTION_NOP,   STAT_PRESSED),
                  new StatusTableItem(IGNORE, ACTION_NOP,   STAT_PRESSED), 
                  new StatusTableItem(IGNORE, ACTION_NOP,   STAT_PRESSED),
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_IDLE),  
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_PRESSED) 
                },  
                { 
                  // released
                  new StatusTableItem(IGNORE, ACTION_NOP,   STAT_RELEASED), 
                  new StatusTableItem(IGNORE, ACTION_NOP,   STAT_RELEASED), 
                  new StatusTableItem(IGNORE, ACTION_NOP,   STAT_RELEASED), 
                  new StatusTableItem(IGNORE, ACTION_NOP,   STAT_RELEASED),
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_RELEASED), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,   STAT_RELEASED),
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T, STAT_IDLE), 
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T, STAT_IDLE) 
                } 
            };

            // status transit table for rotate
            rotateTable = new StatusTableItem[5, 8]	
            {	
                { 
                  // STAT_IDLE
                  new StatusTableItem(REJECT, ACTION_NOP,      STAT_IDLE), 
                  new StatusTableItem(REJECT, ACTION_NOP,      STAT_IDLE), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,      STAT_IDLE), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,      STAT_IDLE),
                  new StatusTableItem(ACCEPT, ACTION_REQ_T,    STAT_ROTATE_1), 
                  new StatusTableItem(ACCEPT, ACTION_NOP,      STAT_IDLE),
                  new StatusTableItem(ACCEPT, ACTION_CLR_ACC,  STAT_IDLE),  
                  new StatusTableItem(ACCEPT, ACTION_NOP,      STAT_IDLE) 
                },
                { // STAT_ROTATE_1
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_1), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_1), 
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC, STAT_IDLE), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_1),
                  new StatusTableItem(ACCEPT, ACTION_EVENT | ACTION_INC_ACC, STAT_ROTATE_1), 
                  new StatusTableItem(IGNORE, ACTION_NOP,  STAT_ROTATE_1),
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC,  STAT_IDLE),  
                  new StatusTableItem(ACCEPT, ACTION_EVENT | ACTION_INC_ACC,  STAT_ROTATE_2) 
                },
                { // STAT_ROTATE_2
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_2), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_2), 
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC, STAT_IDLE), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_2),
                  new StatusTableItem(ACCEPT, ACTION_EVENT | ACTION_INC_ACC, STAT_ROTATE_2), 
                  new StatusTableItem(IGNORE, ACTION_NOP,  STAT_ROTATE_2),
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC,  STAT_IDLE),  
                  new StatusTableItem(ACCEPT, ACTION_NOP,  STAT_ROTATE_3) 
                },
                { // STAT_ROTATE_3
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_3), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_3), 
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC, STAT_IDLE), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_3),
                  new StatusTableItem(ACCEPT, ACTION_EVENT | ACTION_INC_ACC, STAT_ROTATE_3), 
                  new StatusTableItem(IGNORE, ACTION_NOP,  STAT_ROTATE_3),
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC,  STAT_IDLE),  
                  new StatusTableItem(ACCEPT, ACTION_NOP,  STAT_ROTATE_4) 
                },
                { // STAT_ROTATE_4
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_4), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_4), 
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC, STAT_IDLE), 
                  new StatusTableItem(REJECT, ACTION_NOP,  STAT_ROTATE_4),
                  new StatusTableItem(ACCEPT, ACTION_UPDATE_ACC, STAT_ROTATE_1), 
                  new StatusTableItem(IGNORE, ACTION_NOP,  STAT_ROTATE_4),
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC,  STAT_IDLE),  
                  new StatusTableItem(ACCEPT, ACTION_CANCEL_T | ACTION_CLR_ACC,  STAT_IDLE) 
                }
            };

            keyStatusTables = new StatusTable[INDEX_LAST + 1];

            for (uint i = 0; i <= INDEX_LAST; i++)
            {
                // Rotate indexes get rotateTable and button indexes get buttonTable, all starting
                // idle.
                if (i == INDEX_ROTATE_R || i == INDEX_ROTATE_L)
                {
                    keyStatusTables[i] = new StatusTable(rotateTable, STAT_IDLE);
                    continue;
                }
                keyStatusTables[i] = new StatusTable(buttonTable, STAT_IDLE);                
            }
        
            // Zero counts and a zero counter match the idle start of every table.
            prevAccVal  = 0;
            accVal      = 0;

            rotateCounter = 0;
        }

        /// <summary>
        /// Entry point for every raw event, including the timer ticks this filter asks for. The
        /// event is mapped to inputP for the table at index effect and to inputR for all the
        /// others. Input then checks that every table accepts, and only after that advances all
        /// tables and runs their actions. A thinned rotation, a device event other than loss, or
        /// any REJECT or IGNORE returns before any table moves.
        /// </summary>
        public void Input(uint key, uint action, uint param)
        {
            // These defaults also apply to an unhandled key kind or button action: both inputs
            // stay INPUT_PRESS with effect 0. The rotate table rejects INPUT_PRESS in every state,
            // so such events are always dropped.
            uint    inputR  = INPUT_PRESS;
            uint    inputP  = INPUT_PRESS;
            uint    id      = INDEX_LAST;
            int     effect  = 0;

        
            switch (key) 
            {
                case KeyDefs.KEY_BUTTON:
                {
                    switch (action) 
                    {
                        case KeyDefs.KEY_BUTTON_PRESSED:
                        {
                            inputP = INPUT_PRESS;
                            inputR = INPUT_O_PRESS;

                            break;
                        }
                        case KeyDefs.KEY_BUTTON_RELEASED:
                        {
                            inputP = INPUT_RELEASE;
                            inputR = INPUT_O_RELEASE;

                            break;
                        }
                    }

                    // Button numbers start at 1 and button indexes at 2, so button 3 gives effect
                    // 4, which is INDEX_BUTTON_3.
                    effect = (int)param + 1;

                    break;
                }
                case KeyDefs.KEY_ROTATE:
                {
                    // With thinningParam 3, the first two rotate events only move the counter to 1
                    // and 2 and then return. The third wraps it to 0 and goes on. The reset
                    // happens even if the tables then reject that event.
                    rotateCounter++;
                    if ((rotateCounter = rotateCounter % thinningParam) == 0) 
                    {
                        inputP = INPUT_ROTATE;
                        inputR = INPUT_O_ROTATE;

                        // Up maps to INDEX_ROTATE_R, and any other action maps to INDEX_ROTATE_L.
                        effect = (action == KeyDefs.KEY_ROTATE_UP) ?INDEX_ROTATE_R :INDEX_ROTATE_L;
                    } 
                    else 
                    {
                        return;
                    }

                    break;
                }

                case KeyDefs.KEY_DEVICE:
                {
                    // Opened or error statuses return here and leave all state as it is.
                    if (param == KeyDefs.KEY_DEVICE_LOST) 
                    {
                        inputP = INPUT_DEV_LOST;
                        inputR = INPUT_DEV_LOST;
                        // No index equals -1, so every table, including the rotate ones, gets the
                        // same input.
                        effect = -1;
                    } 
                    else 
                    {
                        return;
                    }

                    break;
                }

                case KeyDefs.KEY_TIMER: 
                {
                    // A tick goes to all tables alike, and each one decides what it means in its
                    // current state.
                    inputP = INPUT_TIMER;
                    inputR = INPUT_TIMER;
                    effect = -1;

                    break;
                }
            }

            // check possibility of acceptance
            for(id = 0; id <= INDEX_LAST; id++)
            {
                // Every table is consulted before any of them changes, so the event is applied to
                // all twelve machines or to none.
                if ((keyStatusTables[id].CheckAcceptance((id == effect) ?  inputP : inputR) != ACCEPT))
                {
                    return;
                }
            }

            // input
            for (int i = 0; i <= INDEX_LAST; i++)
            {
                // Tables step and act one index at a time, from the rotate tables up to button 10.
                // Callbacks and timer requests within one call come out in that order, and count
                // changes made for a lower index are already visible to higher ones.
                uint    actionFlags = keyStatusTables[i].Input((i == effect) ?  inputP : inputR);
                TakeAction(i, actionFlags);
            }
        }

        /// <summary>
        /// Runs one table's action flags, and tableIndex tells which key they came from. Flags are
        /// handled in a fixed order: event, timer on, timer off, count, clear, snapshot. Because
        /// the event is raised before the count changes, a rotate event carries the earlier
        /// snapshot, not the step just taken.
        /// </summary>
        protected void TakeAction(int tableIndex, uint actionFlags)
        {
            if ((actionFlags & ACTION_EVENT) != 0)
            {
                if (requestEvent != null)
                {
                    // There is a case for every index from 0 to 11.
                    switch (tableIndex)
                    {
                        case INDEX_ROTATE_R:
                        case INDEX_ROTATE_L: 
                        {
                            // Example with thinningParam 1 and up steps. The first step only
                            // requests the timer. The second fires param 0 and sets accVal to 1. A
                            // tick fires 0 again, sets accVal to 2 and moves to ROTATE_2. A third
                            // step fires 0 and sets accVal to 3. Two ticks reach ROTATE_4, and a
                            // step there copies 3 into prevAccVal and zeroes accVal. The next step
                            // fires param 3. Down steps count negative, so the magnitude is taken.
                            requestEvent.Invoke(KeyDefs.KEY_ROTATE, ((tableIndex == INDEX_ROTATE_R) ? KeyDefs.KEY_ROTATE_UP :KeyDefs.KEY_ROTATE_DOWN), (uint)((prevAccVal >= 0) ?prevAccVal :-prevAccVal));
                            break;
                        }
                        // Buttons are reported only on release. The press itself never produces an
                        // event.
                        case INDEX_BUTTON_1: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_1);
                            break;
                        }
                        case INDEX_BUTTON_2: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_2);
                            break;
                        }
                        case INDEX_BUTTON_3: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_3);
                            break;
                        }
                        case INDEX_BUTTON_4: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_4);
                            break;
                        }
                        case INDEX_BUTTON_5: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_5);
                            break;
                        }
                        case INDEX_BUTTON_6: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_6);
                            break;
                        }
                        case INDEX_BUTTON_7: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_7);
                            break;
                        }
                        case INDEX_BUTTON_8: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_8);
                            break;
                        }
                        case INDEX_BUTTON_9: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_9);
                            break;
                        }
                        case INDEX_BUTTON_10: 
                        {
                            requestEvent.Invoke(KeyDefs.KEY_BUTTON, KeyDefs.KEY_BUTTON_RELEASED, KeyDefs.KEY_BUTTON_10);
                            break;
                        }
                    }
                }
            }
            // Requests are forwarded one for one, without tracking which tables currently want the
            // timer.
            if ((actionFlags & ACTION_REQ_T) != 0)
            {
                if (requestTimer != null)
                {
                    requestTimer(true);            
                }
            }
            if ((actionFlags & ACTION_CANCEL_T) != 0)
            {
                if (requestTimer != null)
                {
                    requestTimer(false);         
                }
            }
            // Only rotate cells carry this flag, so any index other than INDEX_ROTATE_R here is
            // INDEX_ROTATE_L and counts down.
            if ((actionFlags & ACTION_INC_ACC) != 0)
            {
                if (tableIndex == INDEX_ROTATE_R)
                {
                    accVal++; 
                }
                else
                {
                    accVal--;
                }
            }
            // Ends a run. Both values return to 0, so events in the next run carry 0 until its
            // first snapshot.
            if ((actionFlags & ACTION_CLR_ACC) != 0)
            {
                prevAccVal  = 0;
                accVal      = 0;
            }
            // Taken on a step in ROTATE_4. The finished window's count becomes what later events
            // carry, and counting restarts from 0.
            if ((actionFlags & ACTION_UPDATE_ACC) != 0)
            {
                prevAccVal  = accVal;
                accVal      = 0;
            }

        }
    }
}
