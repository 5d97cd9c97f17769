// Stand-in for the recipe cloud service's recipe reader: it answers from the posted page itself,
// from the page's schema.org Recipe data (JSON-LD) or else from its title.
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RecipeCloud
{
    /// <summary>
    /// Reads a recipe out of a page's HTML, with the fields the browser view reads.
    /// </summary>
    internal static class RecipePage
    {
        public static JObject Read(string html)
        {
            foreach (Match script in Regex.Matches(html, "<script[^>]*application/ld\\+json[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                JToken data;
                try
                {
                    data = JToken.Parse(script.Groups[1].Value);
                }
                catch (JsonException)
                {
                    continue;
                }
                var recipe = FindRecipe(data);
                if (recipe != null)
                {
                    var image = recipe["image"] is JArray ? recipe["image"].First : recipe["image"];
                    return new JObject
                    {
                        ["name"] = Text(recipe["name"]),
                        ["prep_time"] = Duration(recipe["prepTime"]),
                        ["cook_time"] = Duration(recipe["cookTime"]),
                        ["difficulty"] = null,
                        ["servings"] = Text(recipe["recipeYield"] is JArray ? recipe["recipeYield"].First : recipe["recipeYield"]),
                        ["ingredients"] = Text(recipe["recipeIngredient"] ?? recipe["ingredients"]),
                        ["directions"] = Text(recipe["recipeInstructions"]),
                        ["notes"] = Text(recipe["description"]),
                        ["nutritional_info"] = recipe["nutrition"] is JObject nutrition
                            ? String.Join("\n", nutrition.Properties().Where(p => !p.Name.StartsWith("@")).Select(p => p.Name + ": " + Text(p.Value)))
                            : null,
                        ["image_url"] = Text(image),
                    };
                }
            }
            var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return new JObject { ["name"] = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : "" };
        }

        /// <summary>
        /// The first object typed Recipe, looking through arrays and @graph.
        /// </summary>
        private static JObject FindRecipe(JToken token)
        {
            if (token is JArray) return token.Select(FindRecipe).FirstOrDefault(r => r != null);
            var item = token as JObject;
            if (item == null) return null;
            var type = item["@type"];
            if (type != null && (type is JArray ? type.Select(t => (string)t) : new[] { (string)type }).Contains("Recipe")) return item;
            return item["@graph"] != null ? FindRecipe(item["@graph"]) : null;
        }

        /// <summary>
        /// Lists become lines; steps, sections and images give their text, items or url.
        /// </summary>
        private static string Text(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token is JArray) return String.Join("\n", token.Select(Text).Where(t => !String.IsNullOrEmpty(t)));
            if (token is JObject) return Text(token["itemListElement"] ?? token["text"] ?? token["url"] ?? token["name"]);
            return WebUtility.HtmlDecode((string)token).Trim();
        }

        /// <summary>
        /// An ISO 8601 duration such as PT1H20M as "1 hr 20 min"; other text as it is.
        /// </summary>
        private static string Duration(JToken token)
        {
            var text = Text(token);
            try
            {
                var time = XmlConvert.ToTimeSpan(text);
                var hours = (int)time.TotalHours;
                return ((hours > 0 ? hours + " hr " : "") + (time.Minutes > 0 ? time.Minutes + " min" : "")).Trim();
            }
            catch (Exception)
            {
                return text;
            }
        }
    }
}
