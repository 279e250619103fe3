/*
 * Tests the Bluetooth library through its static entry points. Before each test the constructor
 * resets Module1, puts one phone in range with set signal, battery and call lists, and subscribes
 * to PhoneEvent; the test itself then calls Initialize and drives that phone. Events can be
 * reported after the call that causes them has returned, so they go into a locked list that
 * WaitFor polls. Dispose unsubscribes and, when a Phone object exists, stops polling and
 * disconnects with the bond removed. The phonebook tests write .vcf files into PB.Folder and then
 * call Refresh.
 */
using BSDNETI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

// The library's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests : IDisposable
{
    /// <summary>
    /// A single card with both address kinds, four typed TEL lines and an X-IRMC-LUID. The
    /// phonebook tests check its parsed fields, and the large-file test repeats it 400 times with a
    /// numbered last name.
    /// </summary>
    private const string Card =
        "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Doe;Jane\r\nEMAIL;INTERNET:jane@example.com\r\nORG:Acme;Sales\r\n" +
        "TEL;HOME:555-0101\r\nTEL;WORK:555-0102\r\nTEL;CELL:555-0103\r\nTEL;FAX:555-0104\r\n" +
        "ADR;HOME:;Apt 4;1 Main St;Springfield;IL;62701;USA\r\nADR;WORK:;;9 Mill Rd;Shelbyville;IN;46176;USA\r\n" +
        "X-IRMC-LUID:0001\r\nEND:VCARD\r\n";

    /// <summary>
    /// Every PhoneEvent report since the last Clear, in arrival order. Reports can arrive while the
    /// test is reading, so all access locks the list itself.
    /// </summary>
    private readonly List<PhoneInfo> events = new List<PhoneInfo>();
    /// <summary>
    /// The tests change its InRange, Signal, Battery and Service values so that the library sees
    /// those changes.
    /// </summary>
    private readonly Module1.StandInPhone phone;

    /// <summary>
    /// Runs once, before the first instance is built, so every test uses the same temporary folder.
    /// </summary>
    static JobTests()
    {
        // Keeps the phonebook folder of the tests away from the user's own.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "bsdneti-tests"));
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test. Reset drops what
    /// the previous test left behind, and the phone's values are set before any test calls
    /// Initialize.
    /// </summary>
    public JobTests()
    {
        Module1.Reset();
        phone = Module1.PutPhoneInRange("00:1A:7D:DA:71:13", "Alice", Module1.HandsfreeAudioGateway);
        phone.Signal = 4;
        phone.Battery = 3;
        phone.MissedCalls = new[] { "5550101", "5550102" };
        phone.ReceivedCalls = new[] { "5550103" };
        phone.DialedCalls = new[] { "+15550104" };
        // Subscribing here, before Initialize, means state changes raised during start and connect
        // are recorded too.
        Bluetooth.PhoneEvent += Record;
    }

    public void Dispose()
    {
        Bluetooth.PhoneEvent -= Record;
        // When there is no Phone object, there is nothing to stop or disconnect.
        if (Bluetooth.Phone == null) return;
        // Ends any Connect(true) poll before disconnecting. The true argument removes the bond, as
        // the Disconnect test shows through phone.Paired, so the next test starts without a bond.
        Bluetooth.Phone.CancelPollConnect();
        Bluetooth.Phone.Disconnect(true);
    }

    private void Record(PhoneInfo info) { lock (events) events.Add(info); }
    private void Clear() { lock (events) events.Clear(); }
    /// <summary>
    /// ToList copies the matches while the lock is held, so callers can enumerate the result while
    /// new reports keep arriving.
    /// </summary>
    private List<PhoneInfo> Events(PhoneEvent e) { lock (events) return events.Where(i => i.hf_event == e).ToList(); }

    /// <summary>
    /// Checks every 20 ms, for up to 5000 ms, for a report of kind e, and also of the given state
    /// when one is passed. Reports removed by an earlier Clear no longer count.
    /// </summary>
    private PhoneInfo WaitFor(PhoneEvent e, PhoneState? state = null)
    {
        for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000; Thread.Sleep(20))
        {
            PhoneInfo found = Events(e).FirstOrDefault(i => state == null || i.hf_state == state);
            if (found != null) return found;
        }
        Assert.Fail("no " + e + " " + state);
        // Assert.Fail throws, so this line only satisfies the return type.
        return null;
    }

    /// <summary>
    /// Returns the BTError from Initialize without checking it, so that tests can assert on
    /// refusals.
    /// </summary>
    private static Int32 Start(bool pollSignalBattery = false)
    {
        BluetoothInitParams p = new BluetoothInitParams("Car Kit", true);
        p.AtPollSignalBattery = pollSignalBattery;
        return Bluetooth.Initialize(p);
    }

    /// <summary>
    /// The order is required. Pairing is accepted only after Initialize has made the stack
    /// pairable, and Connect(false) without a bond returns INCORRECT_STATE.
    /// </summary>
    private void StartAndConnect(bool pollSignalBattery = false)
    {
        Assert.Equal(BTError.NONE, Start(pollSignalBattery));
        Module1.StartPairing(phone);
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Connect(false));
    }

    [Fact]
    public void Start_CreatesParts_RefusesKey_ReportsStateLater_AndLogs()
    {
        List<string> log = new List<string>();
        LogHandler onLog = s => { lock (log) log.Add(s); };
        PhoneEventHandler failing = i => throw new InvalidOperationException("subscriber failed");
        Bluetooth.LogEvent += onLog;
        try
        {
            BluetoothInitParams p = new BluetoothInitParams("Car Kit", true);
            p.ActivationKey = "1234-5678-9ABC";
            // An activation key is accepted and start succeeds, yet IsActivated stays false.
            Assert.Equal(BTError.NONE, Bluetooth.Initialize(p));
            Assert.True(Bluetooth.IsInitialized);
            Assert.False(Bluetooth.IsActivated);
            Assert.NotNull(Bluetooth.General);
            Assert.NotNull(Bluetooth.Phonebook);
            Assert.Equal(PhoneState.BT_HF_STATE_NOT_CONNECTED, Bluetooth.Phone.State);
            Assert.Contains(log, l => l.StartsWith("Read "));
            // Added after Record, this handler throws on every report. Record still gets the later
            // state change, and the exception text reaches the log.
            Bluetooth.PhoneEvent += failing;
            // The not-connected state is reported again after Initialize returns, so WaitFor finds
            // it even after this Clear.
            Clear();
            Assert.Equal(PhoneState.BT_HF_STATE_NOT_CONNECTED, WaitFor(PhoneEvent.BT_HF_EVENT_STATE_CHANGE).hf_state);
            // A caught error reaches LogEvent too.
            for (int i = 0; (i < 50) && !log.Any(l => l.StartsWith("subscriber failed")); i++) Thread.Sleep(20);
            Assert.Contains(log, l => l.StartsWith("subscriber failed"));
        }
        finally
        {
            Bluetooth.PhoneEvent -= failing;
            Bluetooth.LogEvent -= onLog;
        }
    }

    [Fact]
    public void Start_WithoutRadio_IsRefused_AndSearchReturnsOne()
    {
        Module1.RadioPresent = false;
        Assert.Equal(BTError.BS_NOT_INITIALIZED, Start());
        // An HF built directly with null arguments returns 1 from Search(false), whereas the
        // initialized Phone returns 0.
        Assert.Equal(1, new HF(null, null, false).Search(false));
    }

    [Fact]
    public void LocalDevice_NameModeAndAddress_ActOnTheStack()
    {
        Start();
        Assert.Equal("Car Kit", Module1.LocalName);
        // Initialize leaves the stack connectable, pairable and generally discoverable.
        Assert.Equal(Module1.BTSDK_CONNECTABLE | Module1.BTSDK_PAIRABLE | Module1.BTSDK_GENERAL_DISCOVERABLE, Module1.DiscoveryMode);
        Assert.Equal(BTError.NONE, Bluetooth.General.SetLocalDevName("Dashboard"));
        Assert.Equal("Dashboard", Module1.LocalName);
        // Judging by the next check, (false, true) clears only the pairable bit.
        Assert.Equal(BTError.NONE, Bluetooth.General.SetConnectability(false, true));
        Assert.Equal(Module1.BTSDK_CONNECTABLE | Module1.BTSDK_GENERAL_DISCOVERABLE, Module1.DiscoveryMode);
        Assert.Equal("00:0A:3A:5C:7E:91", Bluetooth.General.GetLocalDevAddress());
    }

    [Fact]
    public void Search_ReportsEachPhoneInRange_ThenComplete()
    {
        Module1.StandInPhone bob = Module1.PutPhoneInRange("00:1A:7D:DA:71:14", "Bob");
        Start();
        Clear();
        Assert.Equal(0, Bluetooth.Phone.Search(false));
        WaitFor(PhoneEvent.BT_HF_EVENT_INQUIRY_CMPT);
        List<PhoneInfo> found = Events(PhoneEvent.BT_HF_EVENT_DEVICE_FOUND);
        // Distinct is needed because the same phone can be reported more than once. The sequence
        // also checks order: Alice, added in the constructor, comes before Bob.
        Assert.Equal(new[] { "Alice", "Bob" }, found.Select(i => i.str_data).Distinct());
        // int_data carries the device handle that Module1 assigned to the phone.
        Assert.Contains(found, i => (i.int_data == bob.Handle) && (i.str_data == "Bob"));
    }

    [Fact]
    public void Search_Cancelled_ReportsNothing()
    {
        Start();
        Clear();
        Bluetooth.Phone.Search(false);
        // Search(true) cancels the running inquiry. The 800 ms wait gives any report time to
        // appear, yet neither kind of report arrives.
        Bluetooth.Phone.Search(true);
        Thread.Sleep(800);
        Assert.Empty(Events(PhoneEvent.BT_HF_EVENT_DEVICE_FOUND));
        Assert.Empty(Events(PhoneEvent.BT_HF_EVENT_INQUIRY_CMPT));
    }

    [Fact]
    public void Pairing_AcceptedOnlyWhilePairable_AndBondsThePhone()
    {
        Start();
        Bluetooth.General.SetConnectability(false, true);
        Clear();
        Module1.StartPairing(phone);
        // While not pairable, the bond result is 0 and no bond forms, so Connect still returns
        // INCORRECT_STATE.
        Assert.Equal(0u, WaitFor(PhoneEvent.BT_HF_EVENT_BOND_RESULT).int_data);
        Assert.Equal(BTError.INCORRECT_STATE, Bluetooth.Phone.Connect(false));
        Bluetooth.General.SetConnectability(true, true);
        Clear();
        Module1.StartPairing(phone);
        Assert.Equal(1u, WaitFor(PhoneEvent.BT_HF_EVENT_BOND_RESULT).int_data);
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Connect(false));
    }

    [Fact]
    public void Connect_ReachesStandby_AndReadsCallLists()
    {
        StartAndConnect();
        Assert.True(Bluetooth.Phone.IsConnected);
        Assert.Equal(PhoneState.BT_HF_STATE_STANDBY, Bluetooth.Phone.State);
        List<PhoneState> states = Events(PhoneEvent.BT_HF_EVENT_STATE_CHANGE).Select(i => i.hf_state).ToList();
        // CONNECTING must be reported before STANDBY.
        Assert.True(states.IndexOf(PhoneState.BT_HF_STATE_CONNECTING) < states.IndexOf(PhoneState.BT_HF_STATE_STANDBY));
        Assert.Equal(phone.MissedCalls, Bluetooth.Phone.MissedCalls);
        Assert.Equal(phone.ReceivedCalls, Bluetooth.Phone.ReceivedCalls);
        Assert.Equal(phone.DialedCalls, Bluetooth.Phone.DialedCalls);
        Assert.Equal(BTError.DEVICE_ALREADY_CONNECTED, Bluetooth.Phone.Connect(false));
    }

    [Fact]
    public void Connect_WithoutBondOrHandsfreeService_Fails()
    {
        Start();
        Assert.Equal(BTError.INCORRECT_STATE, Bluetooth.Phone.Connect(false));
        // Carol gets bonded but offers only ObexObjectPush, so Connect returns OPERATION_FAILED
        // and raises CONNECT_ERROR.
        Module1.StartPairing(Module1.PutPhoneInRange("00:1A:7D:DA:71:15", "Carol", Module1.ObexObjectPush));
        Clear();
        Assert.Equal(BTError.OPERATION_FAILED, Bluetooth.Phone.Connect(false));
        WaitFor(PhoneEvent.BT_HF_EVENT_CONNECT_ERROR);
        Assert.Equal(PhoneState.BT_HF_STATE_NOT_CONNECTED, Bluetooth.Phone.State);
    }

    [Fact]
    public void Connect_Poll_RetriesUntilReachable_RefusesSecondPoll_AndCancels()
    {
        Start();
        Module1.StartPairing(phone);
        phone.InRange = false;
        // With the phone out of range, Connect(true) returns NONE at once and keeps retrying, and
        // a second poll is refused.
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Connect(true));
        Assert.Equal(BTError.ALREADY_POLLING_HFCONN, Bluetooth.Phone.Connect(true));
        Stopwatch watch = Stopwatch.StartNew();
        Bluetooth.Phone.CancelPollConnect();
        // Cancelling must return within 2500 ms.
        Assert.True(watch.ElapsedMilliseconds < 2500);
        phone.InRange = true;
        // The phone is back in range for 1500 ms but no connection forms, which shows that the
        // cancelled poll really stopped.
        Thread.Sleep(1500);
        Assert.False(Bluetooth.Phone.IsConnected);

        phone.InRange = false;
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Connect(true));
        Thread.Sleep(1500);
        Assert.False(Bluetooth.Phone.IsConnected);
        Clear();
        phone.InRange = true;
        // This time the poll stays active, so bringing the phone back into range ends in STANDBY.
        WaitFor(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_STANDBY);
        Assert.True(Module1.IsConnected(phone));
    }

    [Fact]
    public void Disconnect_EndsConnection_AndWithRemoveBondForgetsThePhone()
    {
        StartAndConnect();
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Disconnect());
        Assert.Equal(PhoneState.BT_HF_STATE_NOT_CONNECTED, Bluetooth.Phone.State);
        Assert.False(Module1.IsConnected(phone));
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Connect(false));
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Disconnect(true));
        Assert.False(phone.Paired);
        Assert.Equal(BTError.INCORRECT_STATE, Bluetooth.Phone.Connect(false));
    }

    [Fact]
    public void Dial_MakesThePhoneDial_AndMovesToDialing()
    {
        StartAndConnect();
        // Digits, a leading plus, star and hash are accepted.
        Assert.Equal(BTError.NONE, Bluetooth.Phone.Dial("+4930123*#"));
        Assert.Equal("+4930123*#", WaitFor(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_DIALING).str_data);
        // The dialed number becomes the first entry of the phone's DialedCalls.
        Assert.Equal("+4930123*#", phone.DialedCalls[0]);
    }

    [Fact]
    public void Dial_RefusesBadNumbers_AndWhenNotConnected()
    {
        Start();
        Assert.Equal(BTError.INVALID_PHONE_NUMBER, Bluetooth.Phone.Dial(""));
        // Empty input and the hyphen are rejected as INVALID_PHONE_NUMBER. A valid number while
        // not connected gives INCORRECT_STATE instead.
        Assert.Equal(BTError.INVALID_PHONE_NUMBER, Bluetooth.Phone.Dial("555-0101"));
        Assert.Equal(BTError.INCORRECT_STATE, Bluetooth.Phone.Dial("5550101"));
    }

    [Fact]
    public void SignalBattery_ReportsChanges_AndService_UntilSwitchedOff()
    {
        StartAndConnect(true);
        // With polling on, the first values 4 and 3 are reported after connecting.
        Assert.Equal(4u, WaitFor(PhoneEvent.BT_HF_EVENT_SIGNAL_STATUS).int_data);
        Assert.Equal(3u, WaitFor(PhoneEvent.BT_HF_EVENT_BATTERY_STATUS).int_data);
        Clear();
        phone.Signal = 2;
        Assert.Equal(2u, WaitFor(PhoneEvent.BT_HF_EVENT_SIGNAL_STATUS).int_data);
        phone.Service = 0;
        // A Service of 0 moves the state to NO_SERVICE, and a value of 1 later brings it back to
        // STANDBY.
        WaitFor(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_NO_SERVICE);
        // Only what changed is reported (Distinct: each Initialize adds one more subscription).
        Assert.Single(Events(PhoneEvent.BT_HF_EVENT_SIGNAL_STATUS).Distinct());
        Assert.Empty(Events(PhoneEvent.BT_HF_EVENT_BATTERY_STATUS));
        phone.Service = 1;
        WaitFor(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, PhoneState.BT_HF_STATE_STANDBY);

        Bluetooth.Phone.AtPollSignalBattery(false);
        // The 700 ms pause lets anything already under way be recorded before Clear, so later
        // silence is meaningful.
        Thread.Sleep(700);
        Clear();
        phone.Battery = 1;
        Thread.Sleep(1200);
        // With polling off, the battery change goes unreported for 1200 ms. Switching polling back
        // on then reports the new value 1.
        Assert.Empty(Events(PhoneEvent.BT_HF_EVENT_BATTERY_STATUS));
        Bluetooth.Phone.AtPollSignalBattery(true);
        Assert.Equal(1u, WaitFor(PhoneEvent.BT_HF_EVENT_BATTERY_STATUS).int_data);
    }

    private static void WritePhonebook(params string[] files)
    {
        // Deletes earlier .vcf files so that only the cards of this test are read, then writes
        // each argument as 0.vcf, 1.vcf and so on.
        foreach (string old in Directory.GetFiles(PB.Folder, "*.vcf")) File.Delete(old);
        for (int i = 0; i < files.Length; i++) File.WriteAllText(Path.Combine(PB.Folder, i + ".vcf"), files[i]);
    }

    [Fact]
    public void Phonebook_ReadsEveryCardOfEveryFile_AndRaisesEvent()
    {
        Start();
        // The first file holds two cards, and the second ends without CRLF after END:VCARD, so
        // both multi-card files and a missing final line break are covered.
        WritePhonebook(Card + "BEGIN:VCARD\r\nN:Roe;Rick\r\nTEL:555-0199\r\nEND:VCARD\r\n",
            "BEGIN:VCARD\r\nN:Poe;Pat\r\nTEL;CELL:555-0188\r\nEND:VCARD");
        int raised = 0;
        PhonebookModHandler onChange = () => raised++;
        Bluetooth.PhonebookEvent += onChange;
        Bluetooth.Phonebook.Refresh();
        Bluetooth.PhonebookEvent -= onChange;
        // Refresh raises PhonebookEvent once, not once per file or card.
        Assert.Equal(1, raised);
        // Sorting by last name keeps the checks independent of file and card order.
        Contact[] contacts = Bluetooth.Phonebook.Contacts.OrderBy(c => c.LastName).ToArray();
        Assert.Equal(new[] { "Doe", "Poe", "Roe" }, contacts.Select(c => c.LastName));
        Contact jane = contacts[0];
        Assert.Equal("Jane", jane.FirstName);
        Assert.Equal("jane@example.com", jane.Email);
        Assert.Equal("Acme", jane.Company);
        Assert.Equal("0001", jane.LUID);
        // TEL;HOME maps to Home, WORK to Work, CELL to Mobile and FAX to Other. A TEL without a
        // type also goes to Other, as the last check shows.
        Assert.Equal(new[] { "555-0101", "555-0102", "555-0103", "555-0104" },
            new[] { jane.PhoneNumbers.Home, jane.PhoneNumbers.Work, jane.PhoneNumbers.Mobile, jane.PhoneNumbers.Other });
        // In ADR the second field ("Apt 4") becomes Street2 and the third becomes Street, followed
        // by city, state, zip and country.
        Assert.Equal(new[] { "1 Main St", "Apt 4", "Springfield", "IL", "62701", "USA" },
            new[] { jane.HomeAddr.Street, jane.HomeAddr.Street2, jane.HomeAddr.City, jane.HomeAddr.State, jane.HomeAddr.Zip, jane.HomeAddr.Country });
        Assert.Equal("Shelbyville", jane.BusAddr.City);
        Assert.Equal("555-0188", contacts[1].PhoneNumbers.Mobile);
        Assert.Equal("555-0199", contacts[2].PhoneNumbers.Other);
    }

    [Fact]
    public void Phonebook_FileLargerThanTheBuffer_IsReadWhole()
    {
        Start();
        StringBuilder file = new StringBuilder();
        for (int i = 0; i < 400; i++) file.Append(Card.Replace("Doe", "Doe" + i));
        // Each card is about 290 characters, so 400 cards come to roughly 117,000 characters, well
        // past 65536.
        Assert.True(file.Length > 65536);
        WritePhonebook(file.ToString());
        Bluetooth.Phonebook.Refresh();
        Assert.Equal(400, Bluetooth.Phonebook.Contacts.Length);
        // Index 399 holds the last card written, so card order within the file survives reading.
        Assert.Equal("Doe399", Bluetooth.Phonebook.Contacts[399].LastName);
        // Country is the last field of each card's last ADR line, so finding it on every card
        // shows that no card was cut short.
        Assert.All(Bluetooth.Phonebook.Contacts, c => Assert.Equal("USA", c.BusAddr.Country));
    }
}
