/*
 * Checks DataClock, DataEvents, TimeBreak and EventType against numbers worked out by hand.
 * DataClock is checked on how it converts between scans and times around time breaks, and
 * DataEvents on how it admits, merges, finds, clones and serializes events. TimeBreak is checked
 * on the text its event carries. Most clock numbers use a 10-scans-a-second clock started at
 * s_Start, so one second is ten scans. ThreeEvents builds the three-event list that two tests
 * share and checks the add and merge rules while doing so.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace EegToASCII.Tests
{
	// DataClock, DataEvents, TimeBreak and EventType: the rules that the reader's epochs and events rest on.
	public class DataTests
	{
		private static readonly DateTime s_Start = new DateTime(2020, 1, 1, 10, 0, 0);

		[Fact]
		public void ClockMapsScansAndTimesAcrossATimeBreak()
		{
			// At 10 scans a second, scans 0 to 99 cover 10:00:00 to 10:00:10. The break at
			// 10:00:15 with a 5 s gap makes scan 100 resume at 15 s, so scan 120 lies at 15 + 2 =
			// 17 s, while its gap-free time is 12 s.
			DataClock clock = new DataClock(s_Start, 10);
			clock.AddTimeBreak(s_Start.AddSeconds(15), 5);
			Assert.Equal(s_Start.AddSeconds(5), clock.ScanToDateTime(50));
			Assert.Equal(s_Start.AddSeconds(17), clock.ScanToDateTime(120));
			Assert.Equal(120UL, clock.DateTimeToScan(s_Start.AddSeconds(17)));
			// A time inside the gap, 12 s, is expected to map to scan 100, the first scan after
			// the break.
			Assert.Equal(100UL, clock.DateTimeToScan(s_Start.AddSeconds(12)));
			Assert.Equal(120UL, clock.ElapsedSecondsToScan(17));
			Assert.Equal(17.0, clock.GetElapsedSecondsWithBreaks(120), 6);
			Assert.Equal(12.0, clock.GetElapsedSecondsWithNoBreaks(120), 6);
			// The existing break already puts scan 100 at 15 s, so only a later time, such as 16
			// s, is expected to count as a new break.
			Assert.True(clock.IsItTimeBreak(100, 16));
			Assert.False(clock.IsItTimeBreak(100, 15));
			// Without this break, scan 200 would fall at 15 + 10 = 25 s; placing it at 30 s is
			// expected to record a gap of 5 s.
			clock.AddTimeBreak(200, 30);
			Assert.Equal(5.0, clock.LastTimeBreak.GapSeconds, 6);
			Assert.Equal(s_Start.AddSeconds(30), clock.ScanToDateTime(200));
		}

		[Fact]
		public void ClockMergesLaterBreaksFindsThemInARangeAndAddsThemWhereNeeded()
		{
			DataClock clock = new DataClock(s_Start, 10);
			TimeBreak first = new TimeBreak(clock, s_Start.AddSeconds(20), 5);
			TimeBreak second = new TimeBreak(clock, s_Start.AddSeconds(40), 5);
			// Of the four breaks given, the one at the very start and the repeat of first are
			// expected not to be added; only the newly added ones come back.
			ArrayList added = clock.MergeTimeBreaks(new ArrayList(new object[] { new TimeBreak(clock, s_Start, 1), first, second, first }));
			Assert.Equal(new object[] { first, second }, added.ToArray());
			Assert.Equal(2, clock.TimeBreaks.Length);
			// The range is expected to include its start and exclude its end, and to give null
			// rather than an empty list when nothing lies in it.
			Assert.Equal(new object[] { first }, clock.TimeBreaksInRange(s_Start.AddSeconds(20), s_Start.AddSeconds(40)).ToArray());
			Assert.Null(clock.TimeBreaksInRange(s_Start, s_Start.AddSeconds(20)));

			clock = new DataClock(s_Start, 10);
			// Scan 100 at 10 scans a second sits at 10 s, so 10 s needs no break and 13 s needs
			// one of 3 s, which also moves ExamDateTime to 13 s.
			clock.CurrentScan = 100;
			Assert.Null(clock.AddTimeBreakIfNeeded(s_Start.AddSeconds(10)));
			Assert.Equal(3.0, clock.AddTimeBreakIfNeeded(s_Start.AddSeconds(13)).GapSeconds, 6);
			Assert.Equal(s_Start.AddSeconds(13), clock.ExamDateTime);
			// A clock with no start yet is expected to take the first time as its start instead of
			// adding a break.
			clock = new DataClock();
			clock.MasterSampleRate = 10;
			Assert.Null(clock.AddTimeBreakIfNeeded(s_Start));
			Assert.Equal(s_Start, clock.StartDateTime);
		}

		/// <summary>
		/// Each check changes events, so their order matters: the later merges already see the
		/// seizure and the note in place.
		/// </summary>
		private static DataEvents ThreeEvents(DataEvent seizure, DataEvent note, DataEvent timeBreak)
		{
			DataEvents events = new DataEvents();
			Assert.True(events.AddEventIfUnique(seizure));
			Assert.False(events.AddEventIfUnique(seizure));
			Assert.False(events.AddEventIfUniqueByContent(new DataEvent(seizure)));
			Assert.Equal(new object[] { note }, events.Merge(new ArrayList(new object[] { seizure, note })).ToArray());
			Assert.Null(events.Merge(new ArrayList(new object[] { note })));
			// With true, the call is expected to add nothing, not even the time break event that
			// the next call, with false, does add.
			Assert.Null(events.MergeAfter(new ArrayList(new object[] { new DataEvent(s_Start.AddSeconds(-1), "Old"), timeBreak }), s_Start, true));
			Assert.Equal(new object[] { timeBreak }, events.MergeAfter(new ArrayList(new object[] { timeBreak }), s_Start, false).ToArray());
			return events;
		}

		[Fact]
		public void EventsAddOnlyNewOnesAndAreFoundInARangeOrByType()
		{
			DataEvent seizure = new DataEvent(s_Start, "Seizure", null, "EEG", "onset");
			DataEvent note = new DataEvent(s_Start.AddSeconds(5), "Note", null, "EEG", "Seizure suspected");
			DataEvent timeBreak = new TimeBreak(null, s_Start.AddSeconds(9), 2).CreateEvent();
			DataEvents events = ThreeEvents(seizure, note, timeBreak);
			// The note's type is Note but its text holds Seizure, and it is still expected to be
			// found; the range end is exclusive, so an end of 5 s drops the note.
			Assert.Equal(new DataEvent[] { seizure, note }, events.FindEventsOfTypeInRange("Seizure", "Seizure", s_Start, s_Start.AddSeconds(9)));
			Assert.Equal(new DataEvent[] { seizure }, events.FindEventsOfTypeInRange("Seizure", "Seizure", s_Start, s_Start.AddSeconds(5)));
			Assert.Equal(new object[] { note }, events.EventListOfTypeInRange(s_Start, s_Start.AddSeconds(10), "Note", false).ToArray());
			Assert.Equal(2, events.EventListOfTypeInRange(s_Start, s_Start.AddSeconds(10), null, true).Count);
			Assert.Equal(3, events.EventListInRange(s_Start, s_Start.AddSeconds(10)).Count);
			Assert.Null(events.EventListInRange(s_Start.AddSeconds(10), s_Start.AddSeconds(20)));
		}

		[Fact]
		public void EventsKeepTypesCloneAndRoundTripThroughXml()
		{
			DataEvent seizure = new DataEvent(s_Start, "Seizure", new string[] { "A" }, "EEG", "onset");
			DataEvents events = ThreeEvents(seizure, new DataEvent(s_Start.AddSeconds(5), "Note"), new TimeBreak(null, s_Start.AddSeconds(9), 2).CreateEvent());
			EventType seizureType = new EventType("Seizure", EventScope.Channel);
			events.AddEventType(seizureType);
			events.AddEventType("Note", Color.Red);
			Assert.Same(seizureType, events.GetEventType("Seizure"));
			Assert.Equal("Note", events.GetEventType("Note").Name);
			Assert.Same(events.UnspecifiedEventType, events.GetEventType("Other"));
			Assert.Same(events.UnspecifiedEventType, events.GetEventType(""));

			// Resetting the clone must leave the original's three events in place, while the clone
			// keeps the very same EventType objects.
			DataEvents copy = (DataEvents)events.Clone();
			copy.Reset();
			Assert.Equal(3, events.Count);
			Assert.Same(seizureType, copy.GetEventType("Seizure"));

			StringWriter xml = new StringWriter();
			new XmlSerializer(typeof(DataEvents)).Serialize(xml, events);
			Assert.Contains("<Events", xml.ToString());
			DataEvents read = (DataEvents)new XmlSerializer(typeof(DataEvents)).Deserialize(new StringReader(xml.ToString()));
			Assert.Equal(3, read.Count);
			Assert.True(read.Events[0].IsTheSameAs(seizure));
			Assert.Equal(new string[] { "A" }, read.Events[0].channels);
			// A time break event's body is its gap in seconds, here 2.
			Assert.Equal("2", read.Events[2].body);
		}

		[Fact]
		public void TimeBreakMakesItsEventAndEventTypeCopiesItself()
		{
			DataEvent ev = new TimeBreak(null, new DateTime(2020, 1, 1, 13, 5, 6, 700), 2.5).CreateEvent();
			Assert.Equal("TimeBreak", ev.type);
			Assert.Equal("2.5", ev.body);
			// The hour is shown on a 12-hour clock, so 13:05 appears as 01:05.
			Assert.Equal("TimeBreak 2.5 sec before 01:05:06.700", ev.text);
			EventType type = new EventType("Seizure", EventScope.Channel);
			EventType copy = type.CreateCopy();
			copy.Name = "Other";
			Assert.Equal("Seizure", type.Name);
			Assert.Equal(EventScope.Channel, copy.Scope);
		}
	}
}
