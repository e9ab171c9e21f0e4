/*
 * Checks three rules of the library through the static Ems facade: how a published report's text
 * is wrapped and truncated, how the string collections treat duplicates and formatting failures,
 * and how members registered for base types and interfaces are found for a derived type. Tests
 * that publish first call TestHost.Start, so settings and buffers start empty and a
 * CapturePublisher receives the reports.
 */
using System;
using System.IO;
using System.Linq;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using Xunit;

namespace ExceptionManagementTests
{
	public class RulesTests
	{
		[Fact]
		public void ReportLinesAreWrappedAndLongValuesTruncated()
		{
			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			string words = string.Join(" ", Enumerable.Repeat("word", 100));
			string longWord = new string('w', 300);
			string huge = string.Join(" ", Enumerable.Repeat("value", 1000));
			Ems.HandleException(new InvalidOperationException(words + " " + longWord), HandleAction.Publish, Ems.AsLocals("huge", huge));
			string[] lines = publisher.LastText.Split('\n');
			// The message opens with 100 four-letter words joined by spaces, 499 characters, so
			// the first report line must be wrapped to at most 251 characters.
			Assert.True(lines.First().Length <= 251, lines.First());
			// The 300-character word has no space to break at, so it is expected whole on a line
			// of its own.
			Assert.Contains(lines, line => line.Trim() == longWord);
			// The local value is 1000 five-letter words, 5999 characters, and must be shortened,
			// which leaves the truncation marker in the text.
			Assert.Contains(lines, line => line.Contains("... (truncated) ..."));
		}

		[Fact]
		public void StringCollectionsRefuseDuplicatesOnlyWhenAsked()
		{
			CustomStringCollection unique = new CustomStringCollection(false);
			// With duplicates refused, the second "a" and the inserted "b" are dropped, and Insert
			// does not move the existing "b" to the front.
			unique.AddRange("a", "a", "b");
			unique.Insert(0, "b");
			Assert.Equal(new[] { "a", "b" }, unique.GetStrings());
			CustomStringCollection all = new CustomStringCollection(true);
			all.AddRange("a", "a");
			Assert.Equal(2, all.Count);

			FormattedMessageCollection messages = new FormattedMessageCollection(true);
			messages.Add("Qty {0}", 5);
			// The expected result holds "Qty 5" only once, so this repeated add is not kept.
			messages.Add("Qty {0}", 5);
			messages.AddIf(false, "never");
			messages.AddIfEmpty("", "never");
			// Index 1 has no argument, so the template is kept with its arguments and an error
			// note appended instead of throwing.
			messages.Add("Bad {1}", 5);
			Assert.Equal(new[] { "Qty 5", "Bad {1}  (5 - !formatting error!) " }, messages.GetStrings());
		}

		public interface IPriced { }
		public class Item { }
		public class Book : Item, IPriced { }
		public class Voucher : IPriced, IDisposable { public void Dispose() { } }

		[Fact]
		public void TypeMembersAreFoundThroughBaseTypesAndInterfaces()
		{
			TestHost.Start(null);
			TypeMembersDictionary members = Ems.Settings.TypeMembers;
			members.Add(typeof(Item), "Sku");
			// Members can be given before or after the type and separated by ';' or ','.
			members.Add("Price;Currency", typeof(IPriced));
			members.Add(typeof(IDisposable), "Disposed,Price");
			// Only Sku is expected, although Book also implements IPriced.
			Assert.Equal(new[] { "Sku" }, members.GetMembersForType(typeof(Book)).GetStrings());
			// Mono lists a type's interfaces in no fixed order, so the merged members are sorted.
			string[] voucherMembers = members.GetMembersForType(typeof(Voucher)).GetStrings();
			Array.Sort(voucherMembers);
			// Price is registered on both interfaces but appears once.
			Assert.Equal(new[] { "Currency", "Disposed", "Price" }, voucherMembers);
			// string matches no registered type, which gives an empty collection rather than null.
			Assert.Empty(members.GetMembersForType(typeof(string)));
		}
	}
}
