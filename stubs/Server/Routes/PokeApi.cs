/*
 * Stands in for PokeAPI (https://pokeapi.co), which PokemonLookup.cs asks for a species by number
 * or by name. The species come from stubs/data/pokemon-species.txt: line n after its header is species n.
 * An unknown species is a 404 "Not Found", as PokeAPI answers.
 */
namespace Stubs.Routes;

public static class PokeApi
{
    public static void Map(WebApplication app)
    {
        var names = File.ReadAllLines(Stub.DataFile("pokemon-species.txt")).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList();
        IResult Species(string key)
        {
            int id;
            if (!int.TryParse(key, out id)) id = names.FindIndex(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase)) + 1;
            if (id < 1 || id > names.Count) return Results.Text("Not Found", "text/plain", null, 404);
            string name = names[id - 1];
            string display = string.Join(" ", name.Split('-').Select(w => char.ToUpperInvariant(w[0]) + w.Substring(1)));
            return Stub.Json(new { id, name, order = id, names = new[] { new { language = new { name = "en" }, name = display } } });
        }
        var g = Stub.OnHost(app, "pokeapi.co");
        g.MapGet("/api/v2/pokemon-species/{key}", (string key) => Species(key));
    }
}
