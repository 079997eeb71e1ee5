/*
 * Keeps an in-memory list of card keys and four settings records (reader initialization and master
 * card data for two readers), and mirrors them to fixed 264-byte pages of a data flash.
 * ProcessCommand either arms a timer or starts a background load. The load thread reads settings
 * pages 0 to 3 and rebuilds the card dictionary from card pages 20 to 873. Each timer pass writes
 * the settings pages that changed and brings every card page in line with the dictionary. AddCard,
 * DeleteCard and DeleteAll change only memory, so flash catches up on the next pass. Load and
 * persist passes share commandInProgress and a one-slot nextCommand under the instance lock, which
 * keeps them from overlapping, and failing settings pages take the agent offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Solrovia.Peripheral.AccessControl;
using Solrovia.Peripheral.Common;
using Solrovia.Peripheral.Hal;

namespace Solrovia.Peripheral.CardReader
{
    /// <summary>
    /// AddCard refuses until a LoadCardsFromDatabase load has run to completion, and no timer pass
    /// happens until a Start, Restart or Force command arms the timer, so both need a command
    /// first. Card list access takes cardsLock, flash access takes dataFlashLock, and pass
    /// bookkeeping uses the instance lock.
    /// </summary>
    public class DegradedMemoryAgent : IDegradedMemoryAgent, IDisposable
    {
        /// <summary>
        /// The flash byte address of page n is 330264 + n × 264. Page 20, the first card page,
        /// starts at 335544, and page 873, the last, covers bytes 560736 to 560999.
        /// </summary>
        private const int DataFlashStartAddress = 330264;
        private const int DataFlashPageSize = 264;
        private const int DataFlashLastPage = 873;
        /// <summary>
        /// Pages 0 to 3 each hold one record: the initialization settings and the master card of
        /// reader 1 and reader 2.
        /// </summary>
        private const int PageNumberInitializationReader1 = 0;
        private const int PageNumberInitializationReader2 = 1;
        private const int PageNumberMasterCardsReader1 = 2;
        private const int PageNumberMasterCardsReader2 = 3;
        /// <summary>
        /// Card pages run from 20 to 873 inclusive, which gives 854 pages of six slots each, or
        /// 5124 slots, more than CardsCapacityThreshold.
        /// </summary>
        private const int PageNumberCardStart = 20;
        private const int PageNumberCardEnd = 873;
        private const int CardsPerDataPage = 6;
        /// <summary>
        /// Upper bound on the in-memory card list. Only AddCard enforces it, by evicting the
        /// entries with the oldest LastUsed.
        /// </summary>
        public const int CardsCapacityThreshold = 5004;

        /// <summary>
        /// Working copies of the four settings pages. The load thread deserializes flash into them,
        /// and the persist pass serializes them and writes a page only when its bytes differ from
        /// flash.
        /// </summary>
        private DegradedMemorySettingsRecord pageInitializationReader1 = new DegradedMemorySettingsRecord();
        private DegradedMemorySettingsRecord pageInitializationReader2 = new DegradedMemorySettingsRecord();
        private DegradedMemoryMasterCardRecord pageMasterCardsReader1 = new DegradedMemoryMasterCardRecord();
        private DegradedMemoryMasterCardRecord pageMasterCardsReader2 = new DegradedMemoryMasterCardRecord();
        /// <summary>
        /// Backing delegates of the public events. Both are raised from worker threads: the load
        /// thread and the timer callback.
        /// </summary>
        private event EventHandler<EventArgs> cardLoadingFinished;
        private event EventHandler<EventArgs> requestReadersConfiguration;

        /// <summary>
        /// Keyed by the arrays that ConstructCardkey returns. Each lookup builds a new key array,
        /// so finding a card relies on the comparer and not on array identity. Guarded by
        /// cardsLock.
        /// </summary>
        private Dictionary<byte[], CardMetadataRecord> cards = new Dictionary<byte[], CardMetadataRecord>(new ByteArrayComparer());
        private object cardsLock = new object();
        /// <summary>
        /// Card pages whose write or read-back failed. Both card scans skip them, and nothing in
        /// this class removes an entry, so a page stays skipped for the agent's lifetime.
        /// </summary>
        private List<int> corruptedPages = new List<int>();
        /// <summary>
        /// Every page read and write goes through loadDataPage or saveDataPage, which serialize
        /// access with dataFlashLock.
        /// </summary>
        private IDataFlash dataFlash = new DataFlash();
        private object dataFlashLock = new object();

        /// <summary>
        /// Non-null from the start of a load until the load thread finishes normally.
        /// ProcessCommand refuses a second load while it is set.
        /// </summary>
        private Thread loadCardsThread;
        /// <summary>
        /// Set only at the very end of the load thread. Until then, AddCard returns
        /// LoadingFromDatabaseIsInProgresss.
        /// </summary>
        private bool loadCardsFinished;
        /// <summary>
        /// Set by setDegradedMemoryOffline and never cleared in this class. Once it is true,
        /// CardExists, AddCard, loads and timer passes all decline.
        /// </summary>
        private bool degradedMemoryOffline;
        /// <summary>
        /// Fires persistCardsMethod on a thread-pool thread. ProcessCommand sets its due time and
        /// period.
        /// </summary>
        private Timer persistCardsTimer;

        /// <summary>
        /// True while a load or persist pass runs. While it is set, ProcessCommand queues commands
        /// instead of acting, and a timer callback that finds it set returns at once.
        /// </summary>
        private bool commandInProgress;
        /// <summary>
        /// One-slot queue. ProcessCommand fills it while a pass is busy, and getAndResetNextCommand
        /// drains it in the finally block of each pass.
        /// </summary>
        private DegradedMemoryAgentCommand nextCommand;
        private bool disposed;

        /// <summary>
        /// Raised on the load thread once the card pages have been scanned. It is not raised when
        /// the load returns early or throws.
        /// </summary>
        public event EventHandler<EventArgs> CardLoadingFinished
        {
            add
            {
                cardLoadingFinished += value;
            }
            remove
            {
                cardLoadingFinished -= value;
            }
        }

        /// <summary>
        /// Raised at the start of every persist pass, before the settings records are serialized.
        /// Values a handler sets through the config properties or master card setters therefore go
        /// into that same pass.
        /// </summary>
        public event EventHandler<EventArgs> RequestReadersConfiguration
        {
            add
            {
                requestReadersConfiguration += value;
            }
            remove
            {
                requestReadersConfiguration -= value;
            }
        }

        /// <summary>
        /// Lock that guards Cards. Callers that work on the dictionary directly should hold it.
        /// </summary>
        public object CardsLock
        {
            get
            {
                return cardsLock;
            }
        }

        /// <summary>
        /// Returns the live dictionary itself, and the next persist pass reconciles flash with
        /// whatever it then holds.
        /// </summary>
        public Dictionary<byte[], CardMetadataRecord> Cards
        {
            get
            {
                return cards;
            }
        }

        /// <summary>
        /// The timer is created disarmed, and nothing is persisted until ProcessCommand arms it.
        /// </summary>
        public DegradedMemoryAgent()
        {
            persistCardsTimer = new Timer(persistCardsMethod, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// The reader initialization setters change the record in memory only. The change reaches
        /// page 0 or 1 when the next persist pass finds the serialized bytes differ.
        /// </summary>
        public ReaderInitializationConfig Reader1InitializationConfig
        {
            get
            {
                return pageInitializationReader1.ReaderInitializationRecord;
            }
            set
            {
                pageInitializationReader1.ReaderInitializationRecord = value;
            }
        }

        public AccessPointFormatConfig[] Reader1AccessPointFormatConfig
        {
            get
            {
                return pageInitializationReader1.AccessPointCardFormats;
            }
            set
            {
                pageInitializationReader1.AccessPointCardFormats = value;
            }
        }

        public ReaderInitializationConfig Reader2InitializationConfig
        {
            get
            {
                return pageInitializationReader2.ReaderInitializationRecord;
            }
            set
            {
                pageInitializationReader2.ReaderInitializationRecord = value;
            }
        }

        public AccessPointFormatConfig[] Reader2AccessPointFormatConfig
        {
            get
            {
                return pageInitializationReader2.AccessPointCardFormats;
            }
            set
            {
                pageInitializationReader2.AccessPointCardFormats = value;
            }
        }

        /// <summary>
        /// Builds a fresh record on each call and puts an empty array in place of any null field,
        /// so callers get empty arrays instead of null.
        /// </summary>
        public AccessPointLegacyCardRecord Reader1MasterCard
        {
            get 
            {
                AccessPointLegacyCardRecord record = new AccessPointLegacyCardRecord();

                if (pageMasterCardsReader1 != null && pageMasterCardsReader1.Code != null)
                {
                    record.Code = pageMasterCardsReader1.Code;
                }
                else
                {
                    record.Code = new byte[0];
                }

                if (pageMasterCardsReader1 != null && pageMasterCardsReader1.Issue != null)
                {
                    record.Issue = pageMasterCardsReader1.Issue;
                }
                else
                {
                    record.Issue = new byte[0];
                }

                if (pageMasterCardsReader1 != null && pageMasterCardsReader1.Facility != null)
                {
                    record.Facility = pageMasterCardsReader1.Facility;
                }
                else
                {
                    record.Facility = new byte[0];
                }

                return record;
            }
        }

        /// <summary>
        /// Stores the arrays as given, with null turned into an empty array. Page 2 is updated only
        /// when the next persist pass finds its serialized form differs from flash.
        /// </summary>
        public void SetReader1MasterCard(byte[] code, byte[] issue, byte[] facility)
        {
            if (code == null)
            {
                pageMasterCardsReader1.Code = new byte[0];
            }
            else
            {
                pageMasterCardsReader1.Code = code;
            }

            if (issue == null)
            {
                pageMasterCardsReader1.Issue = new byte[0];
            }
            else
            {
                pageMasterCardsReader1.Issue = issue;
            }

            if (facility == null)
            {
                pageMasterCardsReader1.Facility = new byte[0];
            }
            else
            {
                pageMasterCardsReader1.Facility = facility;
            }
        }

        /// <summary>
        /// Same as Reader1MasterCard, but reads the reader 2 record that is kept on page 3.
        /// </summary>
        public AccessPointLegacyCardRecord Reader2MasterCard
        {
            get
            {
                AccessPointLegacyCardRecord record = new AccessPointLegacyCardRecord();

                if (pageMasterCardsReader2 != null && pageMasterCardsReader2.Code != null)
                {
                    record.Code = pageMasterCardsReader2.Code;
                }
                else
                {
                    record.Code = new byte[0];
                }

                if (pageMasterCardsReader2 != null && pageMasterCardsReader2.Issue != null)
                {
                    record.Issue = pageMasterCardsReader2.Issue;
                }
                else
                {
                    record.Issue = new byte[0];
                }

                if (pageMasterCardsReader2 != null && pageMasterCardsReader2.Facility != null)
                {
                    record.Facility = pageMasterCardsReader2.Facility;
                }
                else
                {
                    record.Facility = new byte[0];
                }

                return record;
            }
        }

        /// <summary>
        /// Same rules as SetReader1MasterCard, applied to the reader 2 record on page 3.
        /// </summary>
        public void SetReader2MasterCard(byte[] code, byte[] issue, byte[] facility)
        {
            if (code == null)
            {
                pageMasterCardsReader2.Code = new byte[0];
            }
            else
            {
                pageMasterCardsReader2.Code = code;
            }

            if (issue == null)
            {
                pageMasterCardsReader2.Issue = new byte[0];
            }
            else
            {
                pageMasterCardsReader2.Issue = issue;
            }

            if (facility == null)
            {
                pageMasterCardsReader2.Facility = new byte[0];
            }
            else
            {
                pageMasterCardsReader2.Facility = facility;
            }
        }

        /// <summary>
        /// These properties read shared state without taking any lock, so a value can be stale
        /// while a pass is running.
        /// </summary>
        public bool DegradedMemoryOffline { get { return degradedMemoryOffline; } }

        public bool LoadingFinish { get { return loadCardsFinished; } }

        public int ActiveCards { get { return cards.Count; } }

        public int CorruptedPages { get { return corruptedPages.Count; } }

        /// <summary>
        /// Looks the card up in memory only and never reads flash. Null or empty data, or a
        /// non-positive length, gives NullCardData. A length above 256 gives InvalidCardData. Every
        /// result other than CardFound sets pageIndex to -1.
        /// </summary>
        public DegradedMemoryAgentResultCode CardExists(byte[] cardData, int cardLength, out int pageIndex)
        {
            if (degradedMemoryOffline)
            {
                pageIndex = -1;
                return DegradedMemoryAgentResultCode.DegradedMemoryOffline;
            }

            if (cardData == null || cardData.Length <= 0 || cardLength <= 0)
            {
                pageIndex = -1;
                return DegradedMemoryAgentResultCode.NullCardData;
            }

            if (cardData.Length <= 0 || cardLength > 256)
            {
                pageIndex = -1;
                return DegradedMemoryAgentResultCode.InvalidCardData;
            }

            byte[] cardKey = CardReaderUtilityFunctions.ConstructCardkey(cardData, cardLength);
            CardMetadataRecord metadata = null;
            // ContainsKey and TryGetValue run under the same lock hold, so the entry cannot be
            // removed between the two calls.
            lock (cardsLock)
            {
                if (cardKey != null && cards.ContainsKey(cardKey) == true)
                {
                    if (cards.TryGetValue(cardKey, out metadata) == true && metadata != null)
                    {
                        // PageNumber is the slot position recorded when the card was loaded from
                        // flash. Neither AddCard nor the persist pass sets it.
                        pageIndex = metadata.PageNumber;
                        return DegradedMemoryAgentResultCode.CardFound;
                    }
                }
            }

            pageIndex = -1;
            return DegradedMemoryAgentResultCode.CardNotFound;
        }

        /// <summary>
        /// Every command that runs here first disarms the timer. Stop therefore just leaves the
        /// timer disarmed, and LoadCardsFromDatabase leaves it disarmed too. Timer passes resume
        /// only after a Start, Restart or Force command.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public DegradedMemoryAgentResultCode ProcessCommand(DegradedMemoryAgentCommand command)
        {
            // Only one command is queued. A later call made while busy replaces the earlier queued
            // one, and the queued command is replayed when the running load or save pass finishes.
            // The method holds the agent's lock, which the passes take to set and clear
            // commandInProgress, so no command is lost to a pass that is finishing.
            if (commandInProgress)
            {
                nextCommand = command;
                return DegradedMemoryAgentResultCode.Successful;
            }
            else
            {
                // Because of this, a Stop queued by setDegradedMemoryOffline and replayed from a
                // finally block leaves no pass scheduled.
                persistCardsTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            switch(command)
            {
                case DegradedMemoryAgentCommand.Stop:
                    {
                        return DegradedMemoryAgentResultCode.Successful;
                    }

                case DegradedMemoryAgentCommand.StartFast:
                    {
                        // Repeating schedule: passes run at 10, 70, 130 minutes and so on, until
                        // another command changes the timer.
                        int updateInterval = 3600000/*60Min*/;
                        int updateFirstRound = 600000/*10Min*/;
                        persistCardsTimer.Change(updateFirstRound, updateInterval);
                        return DegradedMemoryAgentResultCode.Successful;
                    }

                case DegradedMemoryAgentCommand.StartNormal:
                    {
                        // One-shot: a single pass runs 10 minutes from now, with no repeat unless
                        // a later command rearms the timer.
                        int updateInterval = 600000/*10Min*/;
                        persistCardsTimer.Change(updateInterval, Timeout.Infinite);
                        return DegradedMemoryAgentResultCode.Successful;
                    }

                case DegradedMemoryAgentCommand.ForceListsUpdateProcess:
                    {
                        // One-shot pass one second from now. No schedule is restored afterwards
                        // unless another command is issued.
                        persistCardsTimer.Change(1000/*Second*/, Timeout.Infinite);
                        return DegradedMemoryAgentResultCode.Successful;
                    }

                case DegradedMemoryAgentCommand.RestartFast:
                    {
                        // Like StartFast, but the first pass comes after one second: passes run at
                        // 1 s, then at 60 min 1 s, and so on.
                        int updateInterval = 3600000;
                        persistCardsTimer.Change(1000/*Second*/, updateInterval);
                        return DegradedMemoryAgentResultCode.Successful;
                    }

                case DegradedMemoryAgentCommand.LoadCardsFromDatabase:
                    {
                        if (degradedMemoryOffline == true)
                        {
                            return DegradedMemoryAgentResultCode.DegradedMemoryOffline;
                        }

                        if (loadCardsThread != null)
                        {
                            return DegradedMemoryAgentResultCode.LoadingFromDatabaseIsInProgresss;
                        }

                        try
                        {
                            // Set before the thread starts, so a timer callback or a
                            // ProcessCommand call that arrives in between is held off or queued.
                            commandInProgress = true;
                            loadCardsThread = new Thread(loadCardsThreadMethod);
                            loadCardsThread.Name = "Load degarded memory cards";
                            loadCardsThread.IsBackground = true;
                            // As a background thread it does not keep the process alive, and
                            // lowest priority makes it yield to other threads during the 854-page
                            // scan.
                            loadCardsThread.Priority = ThreadPriority.Lowest;
                            loadCardsThread.Start();
                            return DegradedMemoryAgentResultCode.Successful;
                        }
                        catch
                        {
                            // Any exception from creating or starting the thread maps to this
                            // result code.
                            return DegradedMemoryAgentResultCode.CantDeleteCardFromDatabase;
                        }
                    }

                // Any other command, None included, only disarms the timer.
                default:
                    return DegradedMemoryAgentResultCode.Successful;
            }
        }

        /// <summary>
        /// Adds the card to memory only, flagged NewCard. It reaches flash when a later persist
        /// pass finds it a free slot. Requires a finished load, data of exactly CardDataLength
        /// bytes and a length from 1 to 256.
        /// </summary>
        public DegradedMemoryAgentResultCode AddCard(byte[] cardData, int cardLength)
        {
            if (degradedMemoryOffline)
            {
                return DegradedMemoryAgentResultCode.DegradedMemoryOffline;
            }

            try
            {
                if (loadCardsFinished == false)
                {
                    return DegradedMemoryAgentResultCode.LoadingFromDatabaseIsInProgresss;
                }

                if (cardData == null || cardLength <= 0)
                {
                    return DegradedMemoryAgentResultCode.NullCardData;
                }

                if (cardData.Length != CardReaderUtilityFunctions.CardDataLength || cardLength > 256)
                {
                    return DegradedMemoryAgentResultCode.InvalidCardData;
                }

                // cardsLock is held across the existence check, the eviction and the insert.
                // CardExists takes the same lock again, which Monitor allows for the owning
                // thread, so no other thread can add the same key before cards.Add.
                lock (cardsLock)
                {
                    int pageIndex = -1;
                    // Only CardNotFound lets the add go ahead. CardFound, or any other code from
                    // CardExists, returns CantAddCardToLists.
                    if (CardExists(cardData, cardLength, out pageIndex) == DegradedMemoryAgentResultCode.CardNotFound)
                    {
                        if (pageIndex >= 0)
                        {
                            return DegradedMemoryAgentResultCode.CardFound;
                        }
                    }
                    else
                    {
                        return DegradedMemoryAgentResultCode.CantAddCardToLists;
                    }

                    if (cards != null && cards.Count > 0 && cards.Count >= CardsCapacityThreshold)
                    {
                        // With 5004 cards, cardsToRemove is 1. One card goes, and the new one brings the
                        // list back to 5004, so AddCard never grows it past the threshold. Each
                        // eviction scans the whole list twice. Among equal LastUsed values, the
                        // first one enumerated is removed.
                        int cardsToRemove = cards.Count + 1 - CardsCapacityThreshold;
                        for (int i = 0; i < cardsToRemove; i++)
                        {
                            DateTime oldestLastUsed = cards.Min(card => { return card.Value.LastUsed; });
                            KeyValuePair<byte[], CardMetadataRecord> oldestCard =
                                cards.Where(card => { return card.Value.LastUsed == oldestLastUsed; }).FirstOrDefault();

                            if (oldestCard.Key != null)
                            {
                                cards.Remove(oldestCard.Key);
                            }
                        }
                    }

                    byte[] cardKey = CardReaderUtilityFunctions.ConstructCardkey(cardData, cardLength);
                    if (cardKey != null)
                    {
                        // NewCard true marks the entry for the next persist pass, and LastUsed
                        // orders it for the eviction above.
                        CardMetadataRecord metadata = new CardMetadataRecord();
                        metadata.LastUsed = DateTime.UtcNow;
                        metadata.NewCard = true;
                        cards.Add(cardKey, metadata);
                        return DegradedMemoryAgentResultCode.Successful;
                    }
                }
            }
            catch
            {
            }

            // Reached when cardKey is null or when any step above throws. The exception is
            // swallowed.
            return DegradedMemoryAgentResultCode.CantAddCardToLists;
        }

        /// <summary>
        /// Removes the card from memory only and checks neither offline nor load state. A key that
        /// is not listed is a no-op that still returns Successful. The slot on flash is invalidated
        /// by the next persist pass, because it no longer matches a listed card.
        /// </summary>
        public DegradedMemoryAgentResultCode DeleteCard(byte[] cardData, int cardLength)
        {
            if (cardData == null || cardLength <= 0)
            {
                return DegradedMemoryAgentResultCode.NullCardData;
            }

            if (cardData.Length != CardReaderUtilityFunctions.CardDataLength || cardLength > 256)
            {
                return DegradedMemoryAgentResultCode.InvalidCardData;
            }

            try
            {
                lock (cardsLock)
                {
                    byte[] cardKey = CardReaderUtilityFunctions.ConstructCardkey(cardData, cardLength);
                    if (cardKey != null)
                    {
                        cards.Remove(cardKey);
                    }
                }
            }
            catch
            {
                return DegradedMemoryAgentResultCode.CantDeleteCardFromLists;
            }

            return DegradedMemoryAgentResultCode.Successful;
        }

        /// <summary>
        /// Empties the in-memory list. The next persist pass then invalidates every valid card slot
        /// on flash and, with no entry flagged NewCard, writes none back.
        /// </summary>
        public DegradedMemoryAgentResultCode DeleteAll()
        {
            try
            {
                lock (cardsLock)
                {
                    cards.Clear();
                }
            }
            catch
            {
                return DegradedMemoryAgentResultCode.CantDeleteCardFromLists;
            }

            return DegradedMemoryAgentResultCode.Successful;
        }

        /// <summary>
        /// Reads a whole page into a new 264-byte buffer and returns whatever ReadData reports. A
        /// page outside 0 to 873 gives an empty array and false without touching flash.
        /// </summary>
        private bool loadDataPage(int pageNumber, out byte[] pageData)
        {
            lock (dataFlashLock)
            {
                if (pageNumber < 0 || pageNumber > DataFlashLastPage)
                {
                    pageData = new byte[0];
                    return false;
                }

                pageData = new byte[DataFlashPageSize];
                return dataFlash.ReadData(DataFlashStartAddress + (pageNumber * DataFlashPageSize), pageData);
            }
        }

        /// <summary>
        /// Uses the same address formula and range check as loadDataPage.
        /// </summary>
        private bool saveDataPage(int pageNumber, byte[] pageData)
        {
            lock (dataFlashLock)
            {
                if (pageNumber < 0 || pageNumber > DataFlashLastPage)
                {
                    return false;
                }

                return dataFlash.WriteData(DataFlashStartAddress + (pageNumber * DataFlashPageSize), pageData);
            }
        }

        /// <summary>
        /// Timer callback for one persist pass. It writes settings pages 0 to 3 where their
        /// serialized form differs from flash, then walks card pages 20 to 873 to bring each slot
        /// in line with the in-memory list. It logs counts when anything was saved.
        /// </summary>
        private void persistCardsMethod(object state)
        {
            // When offline, this only disarms the timer. ProcessCommand does so directly unless a
            // pass is running, in which case Stop is queued.
            if (DegradedMemoryOffline == true)
            {
                ProcessCommand(DegradedMemoryAgentCommand.Stop);
                return;
            }

            // This is the same lock that ProcessCommand's Synchronized attribute takes, so testing
            // and setting commandInProgress cannot interleave with a command being queued or a
            // pass finishing.
            lock (this)
            {
                if (commandInProgress == true)
                {
                    return;
                }
                commandInProgress = true;
            }

            int numberOfCardsAdded = 0;
            int numberOfCardsDeleted = 0;
            int numberOfPagesSaved = 0;
            int numberOfConfigPagesSaved = 0;

            byte[] pageBefore;
            byte[] pageAfter;
            byte[] cardData = null;
            int cardLength = 0;

            try
            {
                if (requestReadersConfiguration != null)
                {
                    requestReadersConfiguration(this, new EventArgs());
                }

                // A failed read or write of page 0 or 1 clears all four records and takes the
                // agent offline. These returns still run the outer finally, which clears
                // commandInProgress and replays the Stop that setDegradedMemoryOffline queued,
                // disarming the timer.
                if (loadDataPage(PageNumberInitializationReader1, out pageBefore) == false)
                {
                    pageInitializationReader1.Clear();
                    pageInitializationReader2.Clear();
                    pageMasterCardsReader1.Clear();
                    pageMasterCardsReader2.Clear();
                    setDegradedMemoryOffline();
                    return;
                }

                // Comparing against the bytes already on flash avoids rewriting an unchanged page.
                pageAfter = pageInitializationReader1.Serialize();
                if (pageAfter.SequenceEqual(pageBefore) == false)
                {
                    numberOfConfigPagesSaved++;
                    if (saveDataPage(PageNumberInitializationReader1, pageAfter) == false)
                    {
                        pageInitializationReader1.Clear();
                        pageInitializationReader2.Clear();
                        pageMasterCardsReader1.Clear();
                        pageMasterCardsReader2.Clear();
                        setDegradedMemoryOffline();
                        return;
                    }
                }

                if (loadDataPage(PageNumberInitializationReader2, out pageBefore) == false)
                {
                    pageInitializationReader1.Clear();
                    pageInitializationReader2.Clear();
                    pageMasterCardsReader1.Clear();
                    pageMasterCardsReader2.Clear();
                    setDegradedMemoryOffline();
                    return;
                }

                pageAfter = pageInitializationReader2.Serialize();
                if (pageAfter.SequenceEqual(pageBefore) == false)
                {
                    numberOfConfigPagesSaved++;
                    if (saveDataPage(PageNumberInitializationReader2, pageAfter) == false)
                    {
                        pageInitializationReader1.Clear();
                        pageInitializationReader2.Clear();
                        pageMasterCardsReader1.Clear();
                        pageMasterCardsReader2.Clear();
                        setDegradedMemoryOffline();
                        return;
                    }
                }

                // Master card pages are handled leniently: a failed read or write only clears that
                // reader's record, and the pass goes on.
                if (loadDataPage(PageNumberMasterCardsReader1, out pageBefore) == false)
                {
                    pageMasterCardsReader1.Clear();
                }

                pageAfter = pageMasterCardsReader1.Serialize();
                if (pageAfter.SequenceEqual(pageBefore) == false)
                {
                    numberOfConfigPagesSaved++;
                    if (saveDataPage(PageNumberMasterCardsReader1, pageAfter) == false)
                    {
                        pageMasterCardsReader1.Clear();
                    }
                }

                if (loadDataPage(PageNumberMasterCardsReader2, out pageBefore) == false)
                {
                    pageMasterCardsReader2.Clear();
                }

                pageAfter = pageMasterCardsReader2.Serialize();
                if (pageAfter.SequenceEqual(pageBefore) == false)
                {
                    numberOfConfigPagesSaved++;
                    if (saveDataPage(PageNumberMasterCardsReader2, pageAfter) == false)
                    {
                        pageMasterCardsReader2.Clear();
                    }
                }

                pageBefore = null;
                pageAfter = null;

                // One record object is reused for every card page, and Clear resets it before each
                // page is loaded into it.
                DegradedMemoryCardsRecord cardsRecord = new DegradedMemoryCardsRecord();
                try
                {
                    bool newCardsLeft = true;
                    // The cards that hold a slot after this pass, so that each holds one.
                    HashSet<byte[]> cardsOnFlash = new HashSet<byte[]>(new ByteArrayComparer());
                    // Example: card A is valid in slot 2 of page 20, with slots 0 and 1 in use,
                    // but A was deleted in memory, and card B was added. The first loop
                    // invalidates slot 2, and the second loop writes B there and clears B's
                    // NewCard flag. Page 20 is then rewritten once with both changes.
                    for (int pageIndex = PageNumberCardStart; pageIndex < (PageNumberCardEnd + 1); pageIndex++)
                    {
                        // IndexOf is a linear search of the corrupted list, done once per page.
                        if (corruptedPages.IndexOf(pageIndex) < 0)
                        {
                            cardsRecord.Clear();
                            if (loadAndValidatePage(pageIndex, cardsRecord, out pageBefore))
                            {
                                // First pass: a valid slot whose card is no longer listed
                                // (deleted, cleared or evicted) is invalidated. This is how
                                // removals made in memory reach flash. A listed card keeps the
                                // first slot that holds it and is not written again (it may have
                                // been deleted and added again since the last pass); a second
                                // slot of it is invalidated.
                                for (int cardIndex = 0; cardIndex < CardsPerDataPage; cardIndex++)
                                {
                                    CardMetadataRecord metadata = null;
                                    if (cardsRecord.Cards[cardIndex] != null && cardsRecord.Cards[cardIndex].IsValidCard)
                                    {
                                        byte[] cardKey = CardReaderUtilityFunctions.ConstructCardkey(cardsRecord.Cards[cardIndex].CardData, cardsRecord.Cards[cardIndex].CardBits);
                                        lock (cardsLock)
                                        {
                                            if (cardKey != null && cards.TryGetValue(cardKey, out metadata) && cardsOnFlash.Add(cardKey))
                                            {
                                                metadata.NewCard = false;
                                                continue;
                                            }
                                        }
                                        cardsRecord.Cards[cardIndex].Invalidate();
                                        numberOfCardsDeleted++;
                                    }
                                }

                                // Second loop: free slots on this page are filled, one per slot,
                                // from entries still flagged NewCard, in dictionary enumeration
                                // order. Once none is left, newCardsLeft stops the filling on this
                                // page and every later one.
                                if (cards.Count > 0)
                                {
                                    for (int cardIndex = 0; newCardsLeft == true && cardIndex < CardsPerDataPage; cardIndex++)
                                    {
                                        if (cardsRecord.Cards[cardIndex] != null && cardsRecord.Cards[cardIndex].IsValidCard == false)
                                        {
                                            lock (cardsLock)
                                            {
                                                // When no entry is flagged, FirstOrDefault yields a
                                                // default pair with a null Key, which ends the
                                                // filling.
                                                KeyValuePair<byte[], CardMetadataRecord> record =
                                                    cards.Where(card => { return card.Value.NewCard == true; }).FirstOrDefault();

                                                if (record.Key != null)
                                                {
                                                    // An entry whose key parses to a zero length cannot
                                                    // be written, so it is dropped from the list
                                                    // instead. The loop then moves to the next slot and
                                                    // leaves this one free for this pass.
                                                    CardReaderUtilityFunctions.ParseCardkey(record.Key, ref cardData, ref cardLength);
                                                    if (cardLength > 0)
                                                    {
                                                        cardsRecord.Cards[cardIndex].CardData = cardData;
                                                        cardsRecord.Cards[cardIndex].CardBits = cardLength;
                                                        cardsRecord.Cards[cardIndex].LastUsed = record.Value.LastUsed;
                                                        record.Value.NewCard = false;
                                                        // Recorded in cardsOnFlash so that, if a later page
                                                        // still holds an older copy of this card, the first
                                                        // loop there invalidates it.
                                                        cardsOnFlash.Add(record.Key);
                                                        numberOfCardsAdded++;
                                                    }
                                                    else
                                                    {
                                                        cards.Remove(record.Key);
                                                    }
                                                }
                                                else
                                                {
                                                    newCardsLeft = false;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // A page is written only when its bytes changed. A failed write
                                // marks the page corrupted, and it is skipped from then on.
                                pageAfter = cardsRecord.Serialize();
                                if (pageBefore.SequenceEqual(pageAfter) == false)
                                {
                                    if (saveDataPage(pageIndex, pageAfter) == false)
                                    {
                                        markPageAsCorrupted(pageIndex);
                                    }
                                    else
                                    {
                                        numberOfPagesSaved++;
                                    }
                                }
                            }
                            else
                            {
                                // A page that cannot be read or deserialized is reset to the empty
                                // page image and read back. If the write, the read or the
                                // comparison fails, the page is marked corrupted.
                                if (saveDataPage(pageIndex, cardsRecord.InitialPageData) == false)
                                {
                                    markPageAsCorrupted(pageIndex);
                                }
                                else if (loadDataPage(pageIndex, out pageAfter) == false)
                                {
                                    markPageAsCorrupted(pageIndex);
                                }
                                else if (pageAfter.SequenceEqual(cardsRecord.InitialPageData) == false)
                                {
                                    markPageAsCorrupted(pageIndex);
                                }
                            }

                            pageBefore = null;
                            pageAfter = null;
                        }
                    }
                }
                finally
                {
                    cardsRecord = null;
                }

                // Nothing is logged for a pass that wrote no page.
                if (numberOfConfigPagesSaved > 0 || numberOfPagesSaved > 0)
                {
                    Logger.LogMessage(LoggingLevel.Normal, "CRI DEG: Added " + numberOfCardsAdded + " card(s), Deleted " + numberOfCardsDeleted +
                        " card(s), Total cards on list: " + cards.Count + ", saved " + numberOfPagesSaved + " page(s). Saved config pages: " + numberOfConfigPagesSaved + ".");
                }
            }
            finally
            {
                // Runs on every exit, early returns included. It clears the busy flag and replays
                // the queued command under the instance lock, which ProcessCommand can take again
                // on the same thread.
                lock (this)
                {
                    commandInProgress = false;
                    if (nextCommand != DegradedMemoryAgentCommand.None)
                    {
                        ProcessCommand(getAndResetNextCommand());
                    }
                }
            }
        }

        /// <summary>
        /// Called only under the instance lock, from the finally blocks of the two passes, so
        /// reading and resetting the slot happen together.
        /// </summary>
        private DegradedMemoryAgentCommand getAndResetNextCommand()
        {
            DegradedMemoryAgentCommand retValue = nextCommand;
            nextCommand = DegradedMemoryAgentCommand.None;
            return retValue;
        }

        /// <summary>
        /// Stop goes first. When this runs inside a pass, commandInProgress is still set, so Stop
        /// is queued and runs when that pass finishes. Nothing in this class sets the flag back to
        /// false.
        /// </summary>
        private void setDegradedMemoryOffline()
        {
            ProcessCommand(DegradedMemoryAgentCommand.Stop);
            degradedMemoryOffline = true;
            Logger.LogMessage(LoggingLevel.Normal, "CRI: Degraded memory is forced to offline state. Possible degreded memory issues.");
        }

        /// <summary>
        /// Load pass, run on its own thread. It reads settings pages 0 to 3 and resets any that
        /// fail validation to their initial image. It then clears the card list and rebuilds it
        /// from every valid slot of card pages 20 to 873.
        /// </summary>
        private void loadCardsThreadMethod()
        {
            try
            {
                try
                {
                    commandInProgress = true;
                    byte[] pageData;

                    // An invalid settings page is rewritten with the record's initial page data
                    // and read back. If any of the three steps fails, all four records are cleared
                    // and the agent goes offline, as in the persist pass.
                    if (loadAndValidatePage(PageNumberInitializationReader1, pageInitializationReader1) == false)
                    {
                        if (saveDataPage(PageNumberInitializationReader1, pageInitializationReader1.InitialPageData) == false)
                        {
                            pageInitializationReader1.Clear();
                            pageInitializationReader2.Clear();
                            pageMasterCardsReader1.Clear();
                            pageMasterCardsReader2.Clear();
                            setDegradedMemoryOffline();
                            return;
                        }

                        if (loadDataPage(PageNumberInitializationReader1, out pageData) == false)
                        {
                            pageInitializationReader1.Clear();
                            pageInitializationReader2.Clear();
                            pageMasterCardsReader1.Clear();
                            pageMasterCardsReader2.Clear();
                            setDegradedMemoryOffline();
                            return;
                        }

                        if (pageData.SequenceEqual(pageInitializationReader1.InitialPageData) == false)
                        {
                            pageInitializationReader1.Clear();
                            pageInitializationReader2.Clear();
                            pageMasterCardsReader1.Clear();
                            pageMasterCardsReader2.Clear();
                            setDegradedMemoryOffline();
                            return;
                        }
                    }

                    if (loadAndValidatePage(PageNumberInitializationReader2, pageInitializationReader2) == false)
                    {
                        if (saveDataPage(PageNumberInitializationReader2, pageInitializationReader2.InitialPageData) == false)
                        {
                            pageInitializationReader1.Clear();
                            pageInitializationReader2.Clear();
                            pageMasterCardsReader1.Clear();
                            pageMasterCardsReader2.Clear();
                            setDegradedMemoryOffline();
                            return;
                        }

                        if (loadDataPage(PageNumberInitializationReader2, out pageData) == false)
                        {
                            pageInitializationReader1.Clear();
                            pageInitializationReader2.Clear();
                            pageMasterCardsReader1.Clear();
                            pageMasterCardsReader2.Clear();
                            setDegradedMemoryOffline();
                            return;
                        }

                        if (pageData.SequenceEqual(pageInitializationReader2.InitialPageData) == false)
                        {
                            pageInitializationReader1.Clear();
                            pageInitializationReader2.Clear();
                            pageMasterCardsReader1.Clear();
                            pageMasterCardsReader2.Clear();
                            setDegradedMemoryOffline();
                            return;
                        }
                    }

                    // Master card pages go through the same repair steps, but a failure only
                    // clears and logs that reader's record, and loading goes on.
                    if (loadAndValidatePage(PageNumberMasterCardsReader1, pageMasterCardsReader1) == false)
                    {
                        if (saveDataPage(PageNumberMasterCardsReader1, pageMasterCardsReader1.InitialPageData) == false)
                        {
                            pageMasterCardsReader1.Clear();
                            Logger.LogMessage(LoggingLevel.Normal, "CRI: Reader 1 degraded memory master card record is ignored.");
                        }
                        else if (loadDataPage(PageNumberMasterCardsReader1, out pageData) == false)
                        {
                            pageMasterCardsReader1.Clear();
                            Logger.LogMessage(LoggingLevel.Normal, "CRI: Reader 1 degraded memory master card record is ignored.");
                        }
                        else if (pageData.SequenceEqual(pageMasterCardsReader1.InitialPageData) == false)
                        {
                            pageMasterCardsReader1.Clear();
                            Logger.LogMessage(LoggingLevel.Normal, "CRI: Reader 1 degraded memory master card record is ignored.");
                        }
                    }

                    if (loadAndValidatePage(PageNumberMasterCardsReader2, pageMasterCardsReader2) == false)
                    {
                        if (saveDataPage(PageNumberMasterCardsReader2, pageMasterCardsReader2.InitialPageData) == false)
                        {
                            pageMasterCardsReader2.Clear();
                            Logger.LogMessage(LoggingLevel.Normal, "CRI: Reader 2 degraded memory master card record is ignored.");
                        }
                        else if (loadDataPage(PageNumberMasterCardsReader2, out pageData) == false)
                        {
                            pageMasterCardsReader2.Clear();
                            Logger.LogMessage(LoggingLevel.Normal, "CRI: Reader 2 degraded memory master card record is ignored.");
                        }
                        else if (pageData.SequenceEqual(pageMasterCardsReader2.InitialPageData) == false)
                        {
                            pageMasterCardsReader2.Clear();
                            Logger.LogMessage(LoggingLevel.Normal, "CRI: Reader 2 degraded memory master card record is ignored.");
                        }
                    }

                    pageData = null;

                    // The list is cleared only once the settings pages are done, so an early
                    // return above leaves the previous list in place.
                    lock (cardsLock)
                    {
                        cards.Clear();
                    }

                    DegradedMemoryCardsRecord cardsRecord = new DegradedMemoryCardsRecord();
                    try
                    {
                        for (int pageIndex = PageNumberCardStart; pageIndex < (PageNumberCardEnd + 1); pageIndex++)
                        {
                            if (corruptedPages.IndexOf(pageIndex) < 0)
                            {
                                cardsRecord.Clear();
                                if (loadAndValidatePage(pageIndex, cardsRecord) == true)
                                {
                                    for (int cardIndex = 0; cardIndex < CardsPerDataPage; cardIndex++)
                                    {
                                        if (cardsRecord.Cards[cardIndex] != null && cardsRecord.Cards[cardIndex].IsValidCard == true)
                                        {
                                            lock (cardsLock)
                                            {
                                                // A card held in two valid slots on flash (deleted and
                                                // added again before a save) is listed once. A null
                                                // key throws, and the outer catch then clears every
                                                // record and takes the agent offline. PageNumber gets
                                                // cardIndex, the slot position 0 to 5 within the page,
                                                // and CardExists hands this value back as its pageIndex.
                                                cards[CardReaderUtilityFunctions.ConstructCardkey(cardsRecord.Cards[cardIndex].CardData, cardsRecord.Cards[cardIndex].CardBits)] =
                                                    new CardMetadataRecord { LastUsed = cardsRecord.Cards[cardIndex].LastUsed, NewCard = false, PageNumber = cardIndex };
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Same reset and read-back as in the persist pass. A page that
                                    // fails is marked corrupted and skipped by later passes.
                                    if (saveDataPage(pageIndex, cardsRecord.InitialPageData) == false)
                                    {
                                        markPageAsCorrupted(pageIndex);
                                    }
                                    else if (loadDataPage(pageIndex, out pageData) == false)
                                    {
                                        markPageAsCorrupted(pageIndex);
                                    }
                                    else if (pageData.SequenceEqual(cardsRecord.InitialPageData) == false)
                                    {
                                        markPageAsCorrupted(pageIndex);
                                    }
                                }

                                pageData = null;
                            }
                        }
                    }
                    finally
                    {
                        cardsRecord = null;
                    }

                    Logger.LogMessage(LoggingLevel.Normal, "CRI DEG: Finished reading degraded memory records.");
                    // Raised on the load thread before loadCardsFinished is set, so a handler that
                    // calls AddCard right away receives LoadingFromDatabaseIsInProgresss.
                    if (cardLoadingFinished != null)
                    {
                        cardLoadingFinished(this, new EventArgs());
                    }
                }
                catch
                {
                    // Any exception during the load ends up here. The card list keeps whatever
                    // entries were added before it, and the code after the finally still marks the
                    // load finished.
                    pageInitializationReader1.Clear();
                    pageInitializationReader2.Clear();
                    pageMasterCardsReader1.Clear();
                    pageMasterCardsReader2.Clear();
                    setDegradedMemoryOffline();
                    Logger.LogMessage(LoggingLevel.Normal, "CRI: Fatal error while reading degraded memory records.");
                }
            }
            finally
            {
                // Replayed as in the persist pass, so a StartFast or similar command queued during
                // the load arms the timer once loading ends.
                lock (this)
                {
                    commandInProgress = false;
                    if (nextCommand != DegradedMemoryAgentCommand.None)
                    {
                        ProcessCommand(getAndResetNextCommand());
                    }
                }
            }

            // Reached on normal completion and after the catch, but not after the early returns
            // above, which leave both fields unchanged.
            loadCardsThread = null;
            loadCardsFinished = true;
        }

        /// <summary>
        /// Appends without checking for duplicates. Each scan skips pages already listed, so a page
        /// is added at most once per scan.
        /// </summary>
        private void markPageAsCorrupted(int pageNumber)
        {
            corruptedPages.Add(pageNumber);
            Logger.LogMessage(LoggingLevel.Normal, "CRI: Degraded memory page corrupted. Page number: " + pageNumber + ".");
        }

        /// <summary>
        /// Overload for callers that do not need the raw page bytes.
        /// </summary>
        private bool loadAndValidatePage(int pageNumber, IDegradedMemoryRecord record)
        {
            byte[] pageData;
            return loadAndValidatePage(pageNumber, record, out pageData);
        }

        /// <summary>
        /// Returns true only when the page was read and the record accepted it. On failure pageData
        /// is null, so callers compare bytes only after success.
        /// </summary>
        private bool loadAndValidatePage(int pageNumber, IDegradedMemoryRecord record, out byte[] pageData)
        {
            if (loadDataPage(pageNumber, out pageData) == false)
            {
                pageData = null;
                return false;
            }

            if (record.Deserialize(pageData) == false)
            {
                pageData = null;
                return false;
            }

            return true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the timer and aborts a running load thread. The disposed flag makes repeated
        /// calls no-ops, and the calls from Dispose and from the finalizer do the same work.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (persistCardsTimer != null)
                {
                    persistCardsTimer.Dispose();
                }

                if (loadCardsThread != null)
                {
                    loadCardsThread.Abort();
                }
            }
            disposed = true;
        }

        ~DegradedMemoryAgent()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        #endregion IDisposable Members
    }
}
