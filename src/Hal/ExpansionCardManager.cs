using System;
using System.Threading;

using Solrovia.Peripheral.Common;

namespace Solrovia.Peripheral.Hal
{
    /// <summary>
    /// Finds the cards in the four expansion slots from their identity and polls each as often as
    /// it asks, on the "Expansion Card Poll Thread", until the application closes.
    /// </summary>
    public class ExpansionCardManager
    {
        public const int SlotCount = 4;
        private const int IdentityLength = 8;
        private const int PollPeriod = 50;

        private static ExpansionCardManager instance;
        private static readonly object sync = new object();

        private readonly ExpansionCardBase[] cards = new ExpansionCardBase[SlotCount];
        private readonly long[] lastPoll = new long[SlotCount];
        private Thread pollThread;

        /// <summary>
        /// The manager shared by the program, made on first use.
        /// </summary>
        public static ExpansionCardManager Instance
        {
            get
            {
                lock (sync)
                {
                    if (instance == null)
                    {
                        instance = new ExpansionCardManager();
                    }
                    return instance;
                }
            }
        }

        private ExpansionCardManager()
        {
        }

        /// <summary>
        /// Reads each slot's identity and makes the card it names; a slot that does not answer,
        /// answers badly or names a card the HAL does not drive is empty.
        /// </summary>
        public void DetectExpansionCards()
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                byte[] identity = new byte[IdentityLength];
                ExpansionCardBase card = null;
                if (I2c.ReadFromDevice((ExpansionCardBase.FirstCardAddress + 2 * slot) | 0x01, 0x00, 1, identity) &&
                    ExpansionCardBase.ValidChecksum(identity))
                {
                    switch ((ExpansionCardType)identity[1])
                    {
                        case ExpansionCardType.CardOfInputs:
                            card = new Solrovia8204InputCard(slot, identity);
                            break;
                        case ExpansionCardType.CardOfInputsAndRelayOutputs:
                            card = new Solrovia8203OutputCard(slot, identity);
                            break;
                        case ExpansionCardType.Solrovia8207StarCoupler:
                            card = new Solrovia8207StarCouplerCard(slot, identity);
                            break;
                        default:
                            Logger.LogErrorMessage(LoggerClassPrefixes.Hal, () => string.Format("Expansion card of type {0} in slot {1} is not supported.", identity[1], slot));
                            break;
                    }
                }
                lock (sync)
                {
                    cards[slot] = card;
                    lastPoll[slot] = 0;
                }
            }
        }

        /// <summary>
        /// Finds the cards and starts polling them. Repeated calls do nothing.
        /// </summary>
        public void Start()
        {
            lock (sync)
            {
                if (pollThread != null)
                {
                    return;
                }
                pollThread = new Thread(pollThreadMethod);
                pollThread.Name = "Expansion Card Poll Thread";
                pollThread.IsBackground = true;
            }
            DetectExpansionCards();
            pollThread.Start();
        }

        private void pollThreadMethod()
        {
            try
            {
                do
                {
                    PollExpansionCards();
                }
                while (NativeMethods.WaitForSingleObject(Application.ClosingEvent, PollPeriod) != 0);
            }
            catch (Exception ex)
            {
                Logger.LogErrorMessage(LoggerClassPrefixes.Hal, () => string.Format("Expansion Card Poll Thread Method Error. {0}", ex.Message));
            }
        }

        /// <summary>
        /// Polls each card whose poll time has come.
        /// </summary>
        public void PollExpansionCards()
        {
            for (int slot = 0; slot < SlotCount; slot++)
            {
                ExpansionCardBase card = GetExpansionCard(slot);
                long now = Environment.TickCount64;
                if (card != null && card.Initialized && now - lastPoll[slot] >= card.RequiredPollTime())
                {
                    lastPoll[slot] = now;
                    if (!card.PollDevice())
                    {
                        Logger.LogErrorMessage(LoggerClassPrefixes.Hal, () => string.Format("Expansion card in slot {0} did not answer.", card.SlotNumber));
                    }
                }
            }
        }

        /// <summary>
        /// The card in a slot (0-3); null for an empty slot or a number outside 0-3.
        /// </summary>
        public ExpansionCardBase GetExpansionCard(int slot)
        {
            lock (sync)
            {
                return slot >= 0 && slot < SlotCount ? cards[slot] : null;
            }
        }

        /// <summary>
        /// The input card in a slot, or null.
        /// </summary>
        public ExpansionCardBase InputExpansionCard(int slot)
        {
            return GetExpansionCard(slot) as Solrovia8204InputCard;
        }

        /// <summary>
        /// The output card in a slot, or null.
        /// </summary>
        public IOutputContainer OutputExpansionCard(int slot)
        {
            return GetExpansionCard(slot) as IOutputContainer;
        }

        /// <summary>
        /// The first star coupler card, behind which the power extender sits; null when none.
        /// </summary>
        public ExpansionCardBase FirstStarExpansionCard
        {
            get
            {
                for (int slot = 0; slot < SlotCount; slot++)
                {
                    if (GetExpansionCard(slot) is Solrovia8207StarCouplerCard)
                    {
                        return GetExpansionCard(slot);
                    }
                }
                return null;
            }
        }
    }
}
