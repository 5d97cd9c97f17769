/*
 * Checks what the program sends out. The e-mail test points the SMTP settings at a
 * LoopbackSmtpServer and sends a recipe archive through EmailUtil. It then parses the captured raw
 * text with MimeKit to compare subject, sender, recipient, body and attachment bytes. The other
 * two tests give hand-built meals and grocery items to PaprikaHtml and look for exact HTML
 * fragments, so they depend on its markup and on the GroceryListAisles setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MimeKit;
using Paprika.Data;
using Paprika.Exporters;
using Paprika.Ingredients;
using Paprika.Misc;
using Paprika.Properties;
using Paprika.Utils;
using Xunit;

namespace Paprika.Tests
{
    /// <summary>
    /// Sharing: the e-mail with a recipe archive, and the HTML of meal plans and grocery lists.
    /// </summary>
    public class ShareTests
    {
        [Fact]
        public async Task EmailDeliversSubjectBodyAndRecipeArchive()
        {
            // Disposing the server at the end stops its listener.
            using (var server = new LoopbackSmtpServer())
            {
                Settings.Default.SmtpServer = "127.0.0.1";
                Settings.Default.SmtpPort = server.Port;
                Settings.Default.SmtpUsername = "cook@example.com";
                // SmtpPassword holds the encrypted form made by StringUtil.Encrypt, not the plain
                // password.
                Settings.Default.SmtpPassword = StringUtil.Encrypt("secret");
                Settings.Default.SmtpUseSsl = false;
                // With no From address set, the sender must come from the SMTP username, as the
                // From check below requires.
                Settings.Default.FromEmailAddress = "";
                var archive = new PaprikarecipesExporter().ExportRecipesToMemoryStream(new[] { new Recipe { Name = "Soup" } });

                // The recipient list holds a padded address and an empty string. Exactly one
                // trimmed mailbox must arrive.
                await EmailUtil.SendEmailAsync(new EmailCredential(), "<p>Hot soup</p>", "Recipe: Soup", new[] { " friend@example.com ", "" }, archive, "Soup.paprikarecipes");

                // Message completes once the client sends QUIT. Its ASCII text is the whole
                // message that followed DATA.
                var mail = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(await server.Message)));
                var attachment = (MimePart)mail.Attachments.Single();
                var received = new MemoryStream();
                // DecodeTo removes the transfer encoding, so the bytes can be compared with the
                // archive.
                attachment.Content.DecodeTo(received);
                Assert.Equal("Recipe: Soup", mail.Subject);
                Assert.Equal("cook@example.com", mail.From.Mailboxes.Single().Address);
                Assert.Equal("friend@example.com", mail.To.Mailboxes.Single().Address);
                Assert.Contains("<p>Hot soup</p>", mail.HtmlBody);
                Assert.Equal("Soup.paprikarecipes", attachment.FileName);
                Assert.Equal(archive.ToArray(), received.ToArray());
            }
        }

        [Fact]
        public void MealPlanIsGroupedByDayThenType()
        {
            // Toast is 8 hours after the first day, so it still falls on that day. The two
            // breakfasts share one line, "Breakfast: Oatmeal, Toast". Salad, a day later, gets its
            // own heading.
            var first = DateTime.Today.FirstDayOfWeek();
            var meals = new List<Meal>
            {
                new Meal { Name = "Oatmeal", Date = first, Type = MealType.BREAKFAST },
                new Meal { Name = "Soup", Date = first, Type = MealType.DINNER },
                new Meal { Name = "Toast", Date = first.AddHours(8), Type = MealType.BREAKFAST },
                new Meal { Name = "Salad", Date = first.AddDays(1), Type = MealType.LUNCH },
            };

            var html = PaprikaHtml.HtmlForMeals(meals, false);

            Assert.Contains(string.Format("<h5>{0}</h5><p>Breakfast: Oatmeal, Toast</p><p>Dinner: Soup</p><h5>{1}</h5><p>Lunch: Salad</p>", first.ToLongDateString(), first.AddDays(1).ToLongDateString()), html);
            // Splitting on "<h3>" and dropping the first piece leaves one piece per heading.
            // Exactly one must exist.
            Assert.Single(html.Split(new[] { "<h3>" }, StringSplitOptions.None).Skip(1));
        }

        [Fact]
        public void GroceryListIsGroupedByAisleOrRecipe()
        {
            var flour = new ConsolidatedItem { Name = "flour", Aisle = "Baking", RecipeName = "Bread" };
            var yeast = new ConsolidatedItem { Name = "yeast", Aisle = "Baking", RecipeName = "Pizza" };
            var basil = new ConsolidatedItem { Name = "basil", Aisle = "Produce", RecipeName = "Pizza" };
            basil.Items.Add(new GroceryListItem { Purchased = true });
            var salt = new ConsolidatedItem { Name = "salt", Aisle = "Produce" };
            var soap = new ConsolidatedItem { Name = "soap", Aisle = "Produce" };

            // Grouping by aisle: basil has a purchased item, so it gets the checked box &#9746.
            // The others get the empty box &#9744.
            Settings.Default.GroceryListAisles = true;
            var byAisle = PaprikaHtml.HtmlForGroceryList(new List<ConsolidatedItem> { flour, yeast, basil }, false);
            // Grouping by recipe: items with no RecipeName are listed last under "My Items".
            Settings.Default.GroceryListAisles = false;
            var byRecipe = PaprikaHtml.HtmlForGroceryList(new List<ConsolidatedItem> { flour, yeast, basil, salt, soap }, false);

            Assert.Contains("<h4>Baking</h4>&#9744; flour<br/>&#9744; yeast<br/><h4>Produce</h4>&#9746; basil<br/>", byAisle);
            Assert.Contains("<h4>Bread</h4>&#9744; flour<br/><h4>Pizza</h4>&#9744; yeast<br/>&#9746; basil<br/><h4>My Items</h4>&#9744; salt<br/>&#9744; soap<br/>", byRecipe);
        }
    }
}
