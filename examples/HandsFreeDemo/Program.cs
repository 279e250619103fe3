// The library used as its caller would: the stand-in in stubs/ plays the Bluetooth stack and two
// phones, one with a hands-free service and one without.
using BSDNETI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// Drives the public Bluetooth API through a whole session against two phones put in range through
/// Module1: initialize, search, let Alice's phone pair, connect and print its call lists, dial,
/// watch signal and battery, read vCards from the phonebook folder, then disconnect and unpair.
/// Phone events arrive on other threads through OnPhoneEvent, which prints each one and appends it
/// to a shared list under a lock. Wait scans that list forward from a cursor, so each wait uses up
/// one event and no later wait can match an earlier one. The steps depend on their order: Module1
/// refuses a connection to an unpaired phone, so pairing comes before Connect.
/// </summary>
class Program
{
    /// <summary>
    /// Every phone event received so far, in arrival order; it is locked because the library's
    /// threads append to it while Main's Wait reads it.
    /// </summary>
    static readonly List<PhoneInfo> events = new List<PhoneInfo>();

    static void OnPhoneEvent(PhoneInfo i)
    {
        Console.WriteLine("  event {0}, state {1}, int_data {2}, str_data {3}", i.hf_event, i.hf_state, i.int_data, i.str_data);
        lock (events) events.Add(i);
    }

    /// <summary>
    /// Index just past the event the last Wait matched; only Wait moves it, and it starts at 0.
    /// </summary>
    static int cursor;

    /// <summary>Waits up to ten seconds for a matching event after the one the last wait found.</summary>
    static void Wait(PhoneEvent e, Func<PhoneInfo, bool> match = null)
    {
        // 500 tries 20 ms apart make the ten seconds; the Sleep sits in the loop's iterator, so it
        // runs after the lock is released and OnPhoneEvent can append in the meantime.
        for (int tries = 0; tries < 500; tries++, Thread.Sleep(20))
            lock (events)
            {
                // With cursor 3 and the first matching event at index 5, cursor becomes 6, so a
                // second Wait for the same event type needs a newer event.
                int found = events.FindIndex(cursor, i => (i.hf_event == e) && ((match == null) || match(i)));
                if (found >= 0) { cursor = found + 1; return; }
            }
        // On a time-out the cursor stays where it was and Main carries on with the next step.
        Console.WriteLine("  no {0} within ten seconds", e);
    }

    static void Main()
    {
        Module1.StandInPhone alice = Module1.PutPhoneInRange("00:1A:7D:DA:71:13", "Alice's phone",
            Module1.HandsfreeAudioGateway, Module1.ObexObjectPush);
        alice.Signal = 4;
        alice.Battery = 3;
        alice.MissedCalls = new[] { "5550101" };
        alice.ReceivedCalls = new[] { "5550102", "5550103" };
        alice.DialedCalls = new[] { "+15550104" };
        // The tablet offers only an audio sink and no hands-free service, so it shows up in the
        // search but cannot pass the service check on connect.
        Module1.PutPhoneInRange("00:1A:7D:DA:71:14", "Bob's tablet", Module1.AudioSink);

        Bluetooth.LogEvent += s => Console.WriteLine("  log: " + s);
        Bluetooth.PhoneEvent += OnPhoneEvent;
        Bluetooth.PhonebookEvent += () => Console.WriteLine("  phonebook changed");

        Console.WriteLine("Initialize");
        BluetoothInitParams p = new BluetoothInitParams("Car Kit", true);
        p.ActivationKey = "DEMO-0000-0000";
        Console.WriteLine("  result {0}", Bluetooth.Initialize(p));
        Console.WriteLine("  IsInitialized {0}, IsActivated {1}, local address {2}",
            Bluetooth.IsInitialized, Bluetooth.IsActivated, Bluetooth.General.GetLocalDevAddress());

        Console.WriteLine("Search");
        Bluetooth.Phone.Search(false);
        Wait(PhoneEvent.BT_HF_EVENT_INQUIRY_CMPT);

        Console.WriteLine("Alice's phone starts pairing");
        // Module1 accepts the pairing only while the local discovery mode includes BTSDK_PAIRABLE,
        // and it reports the result through the registered pairing callback.
        Module1.StartPairing(alice);

        Console.WriteLine("Connect");
        Console.WriteLine("  result {0}, State {1}", Bluetooth.Phone.Connect(false), Bluetooth.Phone.State);
        Console.WriteLine("  missed: {0}", String.Join(", ", Bluetooth.Phone.MissedCalls));
        Console.WriteLine("  received: {0}", String.Join(", ", Bluetooth.Phone.ReceivedCalls));
        Console.WriteLine("  dialled: {0}", String.Join(", ", Bluetooth.Phone.DialedCalls));

        Console.WriteLine("Dial an empty number");
        // An empty number is rejected before any connection check, so the error comes back at once
        // and no event follows.
        Console.WriteLine("  result {0} (INVALID_PHONE_NUMBER is {1})", Bluetooth.Phone.Dial(""), BTError.INVALID_PHONE_NUMBER);
        Console.WriteLine("Dial 5550199");
        Console.WriteLine("  result {0}", Bluetooth.Phone.Dial("5550199"));
        // The DIALING state arrives later as a phone event, so the demo waits for it with a match
        // on the state.
        Wait(PhoneEvent.BT_HF_EVENT_STATE_CHANGE, i => i.hf_state == PhoneState.BT_HF_STATE_DIALING);

        Console.WriteLine("Poll signal and battery");
        Bluetooth.Phone.AtPollSignalBattery(true);
        Wait(PhoneEvent.BT_HF_EVENT_SIGNAL_STATUS);
        Wait(PhoneEvent.BT_HF_EVENT_BATTERY_STATUS);
        Console.WriteLine("The phone's signal drops to 2 and its battery to 1");
        // The new values are picked up at a later AT+CIND? poll, which is why the next two waits
        // match on the new levels rather than on any status event.
        alice.Signal = 2;
        alice.Battery = 1;
        Wait(PhoneEvent.BT_HF_EVENT_SIGNAL_STATUS, i => i.int_data == 2);
        Wait(PhoneEvent.BT_HF_EVENT_BATTERY_STATUS, i => i.int_data == 1);
        Bluetooth.Phone.AtPollSignalBattery(false);

        Console.WriteLine("Phonebook in " + PB.Folder);
        // Jane has a CELL and a WORK number and Rick a HOME number, so Jane's mobile and work
        // fields and Rick's home field should be filled.
        File.WriteAllText(Path.Combine(PB.Folder, "demo-1.vcf"),
            "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Doe;Jane\r\nTEL;CELL:555-0111\r\nTEL;WORK:555-0112\r\nEND:VCARD\r\n");
        File.WriteAllText(Path.Combine(PB.Folder, "demo-2.vcf"),
            "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Roe;Rick\r\nTEL;HOME:555-0121\r\nEND:VCARD\r\n");
        Bluetooth.Phonebook.Refresh();
        foreach (Contact c in Bluetooth.Phonebook.Contacts)
            Console.WriteLine("  {0} {1}: home {2}, work {3}, mobile {4}, other {5}", c.FirstName, c.LastName,
                c.PhoneNumbers.Home, c.PhoneNumbers.Work, c.PhoneNumbers.Mobile, c.PhoneNumbers.Other);

        Console.WriteLine("Disconnect and remove the pairing");
        // With true the pairing is removed too, so a later connection needs a new pairing first.
        Console.WriteLine("  result {0}, State {1}", Bluetooth.Phone.Disconnect(true), Bluetooth.Phone.State);
    }
}
