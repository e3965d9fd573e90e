/*
 * Looks up bilingual interface strings by key, picking Portuguese or English from one static flag,
 * and sends category names to LocationCategoryNames under the same flag. Unknown keys fall back to
 * the key itself, so a missing entry shows its key instead of throwing.
 */
using System.Collections.Generic;

namespace ValheimLocationRestorer.Core;

/// <summary>
/// Dicionário simples de textos da interface e do console, escolhidos pela opção
/// Language deste cliente. Chaves em inglês; valores em { pt-BR, en-US }. Textos do
/// jogo (nomes de biomas etc.) ficam no código principal; aqui só o que é interface.
/// </summary>
internal static class Texts
{
    /// <summary>
    /// Shared by every lookup. Its default, false, selects index 0, which is Portuguese. It is not
    /// set in this class, so texts stay Portuguese until other code assigns true.
    /// </summary>
    internal static bool English;

    /// <summary>
    /// Example: Get("close") gives "Fechar" when English is false and "Close" when it is true;
    /// Get("missing") returns "missing" either way.
    /// </summary>
    internal static string Get(string key) =>
        Table.TryGetValue(key, out var t) ? (English ? t[1] : t[0]) : key;

    /// <summary>
    /// Does not use Table; category names come from LocationCategoryNames, following the same
    /// language choice.
    /// </summary>
    internal static string Category(Logic.LocationCategory c) =>
        English
            ? Logic.LocationCategoryNames.English(c)
            : Logic.LocationCategoryNames.Portuguese(c);

    /// <summary>
    /// Each value is a two-element array, index 0 Portuguese and index 1 English, and Get indexes
    /// it directly, so every new entry needs both. Keys use the default case-sensitive comparer. A
    /// duplicate key makes the collection initializer throw when the type is first used.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        { "title", new[] { "Valheim Location Restorer", "Valheim Location Restorer" } },
        { "tab.locations", new[] { "Locais", "Locations" } },
        { "tab.history", new[] { "Histórico", "History" } },
        { "refresh", new[] { "Atualizar", "Refresh" } },
        { "close", new[] { "Fechar", "Close" } },
        { "all", new[] { "Todos", "All" } },
        { "view", new[] { "Ver", "View" } },
        { "restore", new[] { "Restaurar", "Restore" } },
        { "confirm", new[] { "Confirmar", "Confirm" } },
        { "cancel", new[] { "Cancelar", "Cancel" } },
        { "prev", new[] { "< Anterior", "< Prev" } },
        { "next", new[] { "Próxima >", "Next >" } },

        // modos
        { "mode.complete", new[] { "Completa", "Complete" } },
        { "mode.structural", new[] { "Estrutural", "Structural" } },
        { "mode.dungeon", new[] { "Masmorra", "Dungeon" } },
        { "mode.custom", new[] { "Personalizada", "Custom" } },

        // classes
        { "cls.structures", new[] { "Estruturas", "Structures" } },
        { "cls.doors", new[] { "Portas", "Doors" } },
        { "cls.containers", new[] { "Baús", "Chests" } },
        { "cls.creatures", new[] { "Criaturas", "Creatures" } },
        { "cls.resources", new[] { "Recursos", "Resources" } },
        { "cls.layout", new[] { "Layout masmorra", "Dungeon layout" } },
        { "cls.other", new[] { "Outros", "Other" } },

        // regiões
        { "region.exterior", new[] { "Exterior", "Exterior" } },
        { "region.interior", new[] { "Interior", "Interior" } },

        // tabela
        { "col.name", new[] { "Nome", "Name" } },
        { "col.biome", new[] { "Bioma", "Biome" } },
        { "col.coords", new[] { "Coordenadas", "Coordinates" } },
        { "col.distance", new[] { "Dist.", "Dist." } },
        { "col.state", new[] { "Estado", "State" } },
        { "col.protection", new[] { "Proteção", "Protection" } },

        // mensagens do painel
        { "loading", new[] { "Carregando…", "Loading…" } },
        { "no.permission", new[] { "Sem permissão de administrador.", "Admin permission required." } },
        { "not.connected", new[] { "Não conectado a um mundo.", "Not connected to a world." } },
        { "selected", new[] { "Selecionado", "Selected" } },
        { "request.sent", new[] { "Pedido enviado ao servidor.", "Request sent to the server." } },
        { "cond.Unknown", new[] { "Não verificado", "Not scanned" } },
        { "cond.Intact", new[] { "Intacto", "Intact" } },
        { "cond.Modified", new[] { "Modificado", "Modified" } },
        { "cond.Damaged", new[] { "Danificado", "Damaged" } },
        { "avail.Unknown", new[] { "?", "?" } },
        { "avail.NotGenerated", new[] { "Não gerado", "Not generated" } },
        { "avail.NoOriginalData", new[] { "Sem dados originais", "No original data" } },
        { "avail.Excluded", new[] { "Excluído (permanente)", "Excluded (permanent)" } },
        { "avail.Protected", new[] { "Protegido (bandeira)", "Protected (banner)" } },
        { "avail.PlayerContent", new[] { "Construção de jogador", "Player content" } },
        { "avail.CategoryDisabled", new[] { "Categoria desativada", "Category disabled" } },
        { "avail.Eligible", new[] { "Livre", "Free" } }
    };
}
