// Small working replacement for the Graph API's countries query: answers a country's states, filtered by
// "twoCharIsoCode", from StateTable; a country the table lacks gets an empty list.

namespace StandInServices
{
    using System.Text.Json;

    /// <summary>
    /// The Graph API.
    /// </summary>
    public static class GraphApi
    {
        /// <summary>
        /// POST: {"query": ..., "variables": {"filter": {"twoCharIsoCode": ...}}} →
        /// {"data": {"countries": [{"states": [{"code", "name"}]}]}}.
        /// </summary>
        public static async Task<IResult> Countries(HttpRequest request)
        {
            string countryCode;
            try
            {
                using JsonDocument query = await JsonDocument.ParseAsync(request.Body);
                countryCode = query.RootElement.GetProperty("variables").GetProperty("filter").GetProperty("twoCharIsoCode").GetString();
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                return Results.Json(new { errors = new[] { new { message = "The query needs variables.filter.twoCharIsoCode" } } }, statusCode: StatusCodes.Status400BadRequest);
            }

            var countries = StateTable.Countries.TryGetValue(countryCode ?? string.Empty, out (string Code, string Name)[] states)
                ? new[] { new { states = states.Select(state => new { code = state.Code, name = state.Name }).ToArray() } }
                : Array.Empty<object>();
            return Results.Json(new { data = new { countries } });
        }
    }
}
