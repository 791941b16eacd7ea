/*
 * Picks the text shown to the player in Spanish, English or Brazilian Portuguese, reading the
 * selected language again on every call instead of caching it. Interface strings arrive as a
 * Spanish and English pair, and the English string doubles as the key into a fixed Portuguese
 * table. Messages that arrive already written in Spanish are rewritten into English by ordered
 * substring replacement. For a Portuguese player they then go through a second replacement pass
 * from English to Portuguese. The only shared state is that read-only table; the replacement
 * tables are built inside each call, so no call order or setup is needed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BountyHuntercontract
{
    /// <summary>
    /// Static class whose only field is the read-only dictionary at the end, so every member can be
    /// called from anywhere in the assembly at any time. Language detection is repeated on each
    /// access, so a language change shows up on the next call without any reset.
    /// </summary>
    internal static class BountyLocalization
    {
        /// <summary>
        /// True when the selected language name begins with "Spanish", ignoring case, so any name
        /// with that prefix counts. Because the value is computed on every read, each call to Text
        /// or TranslateIncoming checks it again.
        /// </summary>
        internal static bool IsSpanish
        {
            get
            {
                try
                {
                    // Prefers the live Localization instance. Before that instance exists, it
                    // falls back to the "language" value saved in PlayerPrefs. When nothing has
                    // been saved, the default "English" is used, which makes the test false.
                    string language = Localization.instance != null
                        ? Localization.instance.GetSelectedLanguage()
                        : PlayerPrefs.GetString("language", "English");
                    // If the language name is null, this call throws, and the catch below turns
                    // that into false.
                    return language.StartsWith("Spanish", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // Any failure while reading the language counts as not Spanish, so the caller
                    // falls through to the Portuguese check or to English.
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses loose substring tests rather than a prefix: a name that contains portuguese, pt-br
        /// or brazil in any letter case counts. A plain "Portuguese" selection is therefore treated
        /// as Brazilian Portuguese too. It reads the language the same way as IsSpanish, with the
        /// same PlayerPrefs fallback.
        /// </summary>
        internal static bool IsBrazilianPortuguese
        {
            get
            {
                try
                {
                    string language = Localization.instance != null
                        ? Localization.instance.GetSelectedLanguage()
                        : PlayerPrefs.GetString("language", "English");
                    // Each IndexOf ignores case, so "PT-BR", "pt-br" and "Pt-Br" all match. If the
                    // name is null, the first call throws and the catch returns false.
                    return language.IndexOf("portuguese", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           language.IndexOf("pt-br", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           language.IndexOf("brazil", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch
                {
                    // A failed read means not Portuguese, so Text and TranslateIncoming return
                    // English.
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the caller's Spanish string for a Spanish player. Otherwise the English string
        /// serves both as the fallback result and as the lookup key into BrazilianPortuguese. For
        /// example, Text(x, "Close") yields "Fechar" for a Portuguese player and "Close" for
        /// everyone else. An English string with no exact entry, such as one that already has a
        /// number or name spliced into it, comes back unchanged in English.
        /// </summary>
        internal static string Text(string spanish, string english)
        {
            // Checked first, so Spanish wins even if the Portuguese test would also match the same
            // language name.
            if (IsSpanish)
                return spanish;

            // The dictionary uses ordinal comparison, so the key must match exactly, including
            // case and any leading or trailing spaces. For example, "Hunters: " is found but
            // "Hunters:" is not.
            if (IsBrazilianPortuguese && BrazilianPortuguese.TryGetValue(english, out string translated))
                return translated;

            // English is the final fallback: for players in any other language, and for Portuguese
            // players when the phrase has no table entry.
            return english;
        }

        /// <summary>
        /// Converts text that reaches this client written in Spanish into the player's language.
        /// Spanish players get it back untouched. Everyone else gets the English pass below, and
        /// Portuguese players then get a second pass from English. Because the work is phrase
        /// replacement, names, numbers and unknown text inside the message pass through as they
        /// are.
        /// </summary>
        internal static string TranslateIncoming(string value)
        {
            // Null comes back as an empty string, never as null, so callers can use the result
            // without checking. Empty input is returned as is.
            if (IsSpanish || string.IsNullOrEmpty(value))
                return value ?? String.Empty;

            // Order matters, because each pair is applied to the output of all the pairs before
            // it, so longer phrases must come before the shorter ones they contain. For example,
            // "¡EL OBJETIVO SOBREVIVIÓ!" is replaced before "EL OBJETIVO SOBREVIVIÓ". In the other
            // order the second key would match first and leave "¡THE TARGET SURVIVED!". Likewise
            // "Objetivo: " comes before the lone "Objetivo". A new entry that contains an existing
            // key must go above it.
            KeyValuePair<string, string>[] replacements = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("¡NUEVO CONTRATO DE ASESINATO!", "NEW BOUNTY CONTRACT!"),
                new KeyValuePair<string, string>("¡CONTRATO CUMPLIDO!", "CONTRACT COMPLETED!"),
                new KeyValuePair<string, string>("¡SOBREVIVISTE AL CONTRATO!", "YOU SURVIVED THE CONTRACT!"),
                new KeyValuePair<string, string>("¡EL OBJETIVO SOBREVIVIÓ!", "THE TARGET SURVIVED!"),
                new KeyValuePair<string, string>("EL OBJETIVO SOBREVIVIÓ", "THE TARGET SURVIVED"),
                new KeyValuePair<string, string>("El mundo todavía no está listo. Inténtalo nuevamente.", "The world is not ready yet. Try again."),
                new KeyValuePair<string, string>("No puedes publicar un contrato contra ti mismo.", "You cannot publish a contract against yourself."),
                new KeyValuePair<string, string>("La cantidad de cazadores debe estar entre 1 y 5.", "The number of hunters must be between 1 and 5."),
                new KeyValuePair<string, string>("El jugador objetivo ya no está conectado.", "The target player is no longer online."),
                new KeyValuePair<string, string>("Contrato publicado correctamente.", "Contract published successfully."),
                new KeyValuePair<string, string>("Contrato aceptado.", "Contract accepted."),
                new KeyValuePair<string, string>("Contrato cancelado.", "Contract cancelled."),
                new KeyValuePair<string, string>("No puedes aceptar este contrato.", "You cannot accept this contract."),
                new KeyValuePair<string, string>("El contrato ya alcanzó su máximo de cazadores.", "The contract has reached its maximum number of hunters."),
                new KeyValuePair<string, string>("No puedes cancelar ese contrato.", "You cannot cancel that contract."),
                new KeyValuePair<string, string>("No formas parte de ese contrato.", "You are not part of that contract."),
                new KeyValuePair<string, string>("La recompensa principal de ese contrato ya fue cobrada.", "The main reward for that contract has already been claimed."),
                new KeyValuePair<string, string>("La fianza de ese contrato ya fue recuperada o no existía.", "That contract bond has already been recovered or did not exist."),
                new KeyValuePair<string, string>("Recompensa cobrada: ", "Reward claimed: "),
                new KeyValuePair<string, string>("Fianza recuperada: ", "Bond recovered: "),
                new KeyValuePair<string, string>("Recompensa por sobrevivir al contrato contra ti", "Reward for surviving the contract against you"),
                new KeyValuePair<string, string>("Recompensa por eliminar a ", "Reward for eliminating "),
                new KeyValuePair<string, string>("La recompensa ahora es tuya. ", "The reward is now yours. "),
                new KeyValuePair<string, string>("Vuelve al tablón para cobrar ", "Return to the board to claim "),
                new KeyValuePair<string, string>("Vuelve al tablón para recuperar ", "Return to the board to recover "),
                new KeyValuePair<string, string>("Eliminaste a ", "You eliminated "),
                new KeyValuePair<string, string>("El objetivo ya puede rastrearte y atacarte.", "The target can now track and attack you."),
                new KeyValuePair<string, string>("El objetivo te eliminó de este contrato y no puedes volver a aceptarlo.", "The target eliminated you from this contract and you cannot accept it again."),
                new KeyValuePair<string, string>("Recuperaste la recompensa y la fianza completas.", "You recovered the full reward and bond."),
                new KeyValuePair<string, string>("Recuperaste la recompensa; la fianza de ", "You recovered the reward; the bond of "),
                new KeyValuePair<string, string>(" fue repartida entre los cazadores aceptados.", " was shared among the accepted hunters."),
                new KeyValuePair<string, string>(" de tiempo real acumulado mientras el objetivo esté conectado. Fianza: ", " of real time accumulated while the target is online. Bond: "),
                new KeyValuePair<string, string>(" (solo con el objetivo conectado)", " (only while the target is online)"),
                new KeyValuePair<string, string>(" (modo de prueba)", " (test mode)"),
                new KeyValuePair<string, string>("Ese jugador ya tiene un contrato activo.", "That player already has an active contract."),
                new KeyValuePair<string, string>("No tienes suficientes Coins para la fianza: necesitas ", "You do not have enough Coins for the bond: you need "),
                new KeyValuePair<string, string>(" y tienes ", " and you have "),
                new KeyValuePair<string, string>("NUEVO CAZADOR", "NEW HUNTER"),
                new KeyValuePair<string, string>(" aceptó el contrato contra ti. Cazadores activos: ", " accepted the contract against you. Active hunters: "),
                new KeyValuePair<string, string>("Abandonaste el contrato.", "You left the contract."),
                new KeyValuePair<string, string>("Devolución de recompensa por contrato cancelado", "Reward returned from a cancelled contract"),
                new KeyValuePair<string, string>("Devolución de fianza por contrato cancelado sin cazadores", "Bond returned from a contract cancelled without hunters"),
                new KeyValuePair<string, string>("Compensación por cancelación del contrato contra ", "Compensation for the cancelled contract against "),
                new KeyValuePair<string, string>("CONTRATO CANCELADO", "CONTRACT CANCELLED"),
                new KeyValuePair<string, string>(" canceló el contrato. Recibirás ", " cancelled the contract. You will receive "),
                new KeyValuePair<string, string>(" Coins de la fianza como compensación.", " Coins from the bond as compensation."),
                new KeyValuePair<string, string>("FIANZA DISPONIBLE", "BOND AVAILABLE"),
                new KeyValuePair<string, string>("El contrato contra ", "The contract against "),
                new KeyValuePair<string, string>(" terminó normalmente. ", " ended normally. "),
                new KeyValuePair<string, string>(" Coins de fianza.", " Coins of bond."),
                new KeyValuePair<string, string>("Devolución de fianza del contrato resuelto contra ", "Bond returned from the resolved contract against "),
                new KeyValuePair<string, string>(" derrotó a sus cazadores o resistió hasta el final.", " defeated their hunters or held out to the end."),
                new KeyValuePair<string, string>(" ganó el contrato y podrá cobrar la recompensa.", " won the contract and can claim the reward."),
                new KeyValuePair<string, string>("CONTRATO EXPIRADO", "CONTRACT EXPIRED"),
                new KeyValuePair<string, string>("Nadie aceptó el contrato contra ", "Nobody accepted the contract against "),
                new KeyValuePair<string, string>(". Recuperarás la recompensa y la fianza.", ". You will recover the reward and the bond."),
                new KeyValuePair<string, string>("Devolución por contrato expirado sin cazadores", "Refund for a contract expired without hunters"),
                new KeyValuePair<string, string>("Devolución de fianza por contrato expirado sin cazadores", "Bond refund for a contract expired without hunters"),
                new KeyValuePair<string, string>("Objetivo: ", "Target: "),
                new KeyValuePair<string, string>("Recompensa: ", "Reward: "),
                new KeyValuePair<string, string>("Cazadores: ", "Hunters: "),
                new KeyValuePair<string, string>("Tiempo activo: ", "Active time: "),
                new KeyValuePair<string, string>("Duración efectiva: ", "Effective duration: "),
                new KeyValuePair<string, string>("Objetivo", "Target"),
                new KeyValuePair<string, string>("Cazador", "Hunter"),
                new KeyValuePair<string, string>("fianza", "bond"),
                new KeyValuePair<string, string>("recompensa", "reward")
            };

            // Worked example: "Recompensa cobrada: 3 Coins" becomes "Reward claimed: 3 Coins". The
            // later lowercase "recompensa" key leaves it alone, because the capitalized phrase is
            // already gone and Replace compares ordinally and with case.
            string result = value;
            // The whole table is scanned on every call. Each entry replaces every occurrence, not
            // just the first. Text with none of the phrases comes out unchanged, except that the
            // single-word entries at the end match those words anywhere, including inside longer
            // words or names.
            foreach (KeyValuePair<string, string> replacement in replacements)
            {
                // Replace returns a new string. Reassigning result is what chains each replacement
                // onto the previous ones; without it, only the last pair would take effect.
                result = result.Replace(replacement.Key, replacement.Value);
            }

            // Portuguese is chained from the English output rather than from the Spanish input, so
            // its table needs only English keys. A Spanish phrase therefore reaches Portuguese
            // only if this first pass produced exactly the English key listed there.
            return IsBrazilianPortuguese
                ? TranslateIncomingToBrazilianPortuguese(result)
                : result;
        }

        /// <summary>
        /// Second pass over the English output of TranslateIncoming. It uses the same ordered,
        /// case-sensitive, replace-all behaviour. It is reached only for Portuguese players, after
        /// the Spanish check has failed.
        /// </summary>
        private static string TranslateIncomingToBrazilianPortuguese(string value)
        {
            // Keys are the English values of the first table, in the same order, so the same
            // longest-first rule applies; for example, "THE TARGET SURVIVED!" comes before "THE
            // TARGET SURVIVED". The single words Target, Hunter, bond and reward produced by the
            // first pass have no entry here, so in a Portuguese message they stay in English. The
            // word Coins is kept untranslated in both passes.
            KeyValuePair<string, string>[] replacements = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("NEW BOUNTY CONTRACT!", "NOVO CONTRATO DE RECOMPENSA!"),
                new KeyValuePair<string, string>("CONTRACT COMPLETED!", "CONTRATO CONCLUÍDO!"),
                new KeyValuePair<string, string>("YOU SURVIVED THE CONTRACT!", "VOCÊ SOBREVIVEU AO CONTRATO!"),
                new KeyValuePair<string, string>("THE TARGET SURVIVED!", "O ALVO SOBREVIVEU!"),
                new KeyValuePair<string, string>("THE TARGET SURVIVED", "O ALVO SOBREVIVEU"),
                new KeyValuePair<string, string>("The world is not ready yet. Try again.", "O mundo ainda não está pronto. Tente novamente."),
                new KeyValuePair<string, string>("You cannot publish a contract against yourself.", "Você não pode publicar um contrato contra si mesmo."),
                new KeyValuePair<string, string>("The number of hunters must be between 1 and 5.", "O número de caçadores deve estar entre 1 e 5."),
                new KeyValuePair<string, string>("The target player is no longer online.", "O jogador alvo não está mais online."),
                new KeyValuePair<string, string>("Contract published successfully.", "Contrato publicado com sucesso."),
                new KeyValuePair<string, string>("Contract accepted.", "Contrato aceito."),
                new KeyValuePair<string, string>("Contract cancelled.", "Contrato cancelado."),
                new KeyValuePair<string, string>("You cannot accept this contract.", "Você não pode aceitar este contrato."),
                new KeyValuePair<string, string>("The contract has reached its maximum number of hunters.", "O contrato atingiu o número máximo de caçadores."),
                new KeyValuePair<string, string>("You cannot cancel that contract.", "Você não pode cancelar esse contrato."),
                new KeyValuePair<string, string>("You are not part of that contract.", "Você não faz parte desse contrato."),
                new KeyValuePair<string, string>("The main reward for that contract has already been claimed.", "A recompensa principal desse contrato já foi resgatada."),
                new KeyValuePair<string, string>("That contract bond has already been recovered or did not exist.", "A garantia desse contrato já foi recuperada ou não existia."),
                new KeyValuePair<string, string>("Reward claimed: ", "Recompensa resgatada: "),
                new KeyValuePair<string, string>("Bond recovered: ", "Garantia recuperada: "),
                new KeyValuePair<string, string>("Reward for surviving the contract against you", "Recompensa por sobreviver ao contrato contra você"),
                new KeyValuePair<string, string>("Reward for eliminating ", "Recompensa por eliminar "),
                new KeyValuePair<string, string>("The reward is now yours. ", "A recompensa agora é sua. "),
                new KeyValuePair<string, string>("Return to the board to claim ", "Volte ao quadro para resgatar "),
                new KeyValuePair<string, string>("Return to the board to recover ", "Volte ao quadro para recuperar "),
                new KeyValuePair<string, string>("You eliminated ", "Você eliminou "),
                new KeyValuePair<string, string>("The target can now track and attack you.", "O alvo agora pode rastrear e atacar você."),
                new KeyValuePair<string, string>("The target eliminated you from this contract and you cannot accept it again.", "O alvo eliminou você deste contrato e você não pode aceitá-lo novamente."),
                new KeyValuePair<string, string>("You recovered the full reward and bond.", "Você recuperou a recompensa e a garantia completas."),
                new KeyValuePair<string, string>("You recovered the reward; the bond of ", "Você recuperou a recompensa; a garantia de "),
                new KeyValuePair<string, string>(" was shared among the accepted hunters.", " foi dividida entre os caçadores aceitos."),
                new KeyValuePair<string, string>(" of real time accumulated while the target is online. Bond: ", " de tempo real acumulado enquanto o alvo estiver conectado. Garantia: "),
                new KeyValuePair<string, string>(" (only while the target is online)", " (somente com o alvo conectado)"),
                new KeyValuePair<string, string>(" (test mode)", " (modo de teste)"),
                new KeyValuePair<string, string>("That player already has an active contract.", "Esse jogador já tem um contrato ativo."),
                new KeyValuePair<string, string>("You do not have enough Coins for the bond: you need ", "Você não tem Coins suficientes para a garantia: precisa de "),
                new KeyValuePair<string, string>(" and you have ", " e tem "),
                new KeyValuePair<string, string>("NEW HUNTER", "NOVO CAÇADOR"),
                new KeyValuePair<string, string>(" accepted the contract against you. Active hunters: ", " aceitou o contrato contra você. Caçadores ativos: "),
                new KeyValuePair<string, string>("You left the contract.", "Você abandonou o contrato."),
                new KeyValuePair<string, string>("Reward returned from a cancelled contract", "Recompensa devolvida de um contrato cancelado"),
                new KeyValuePair<string, string>("Bond returned from a contract cancelled without hunters", "Garantia devolvida de um contrato cancelado sem caçadores"),
                new KeyValuePair<string, string>("Compensation for the cancelled contract against ", "Compensação pelo contrato cancelado contra "),
                new KeyValuePair<string, string>("CONTRACT CANCELLED", "CONTRATO CANCELADO"),
                new KeyValuePair<string, string>(" cancelled the contract. You will receive ", " cancelou o contrato. Você receberá "),
                new KeyValuePair<string, string>(" Coins from the bond as compensation.", " Coins da garantia como compensação."),
                new KeyValuePair<string, string>("BOND AVAILABLE", "GARANTIA DISPONÍVEL"),
                new KeyValuePair<string, string>("The contract against ", "O contrato contra "),
                new KeyValuePair<string, string>(" ended normally. ", " terminou normalmente. "),
                new KeyValuePair<string, string>(" Coins of bond.", " Coins de garantia."),
                new KeyValuePair<string, string>("Bond returned from the resolved contract against ", "Garantia devolvida do contrato resolvido contra "),
                new KeyValuePair<string, string>(" defeated their hunters or held out to the end.", " derrotou seus caçadores ou resistiu até o fim."),
                new KeyValuePair<string, string>(" won the contract and can claim the reward.", " venceu o contrato e poderá resgatar a recompensa."),
                new KeyValuePair<string, string>("CONTRACT EXPIRED", "CONTRATO EXPIRADO"),
                new KeyValuePair<string, string>("Nobody accepted the contract against ", "Ninguém aceitou o contrato contra "),
                new KeyValuePair<string, string>(". You will recover the reward and the bond.", ". Você recuperará a recompensa e a garantia."),
                new KeyValuePair<string, string>("Refund for a contract expired without hunters", "Devolução de um contrato expirado sem caçadores"),
                new KeyValuePair<string, string>("Bond refund for a contract expired without hunters", "Devolução da garantia de um contrato expirado sem caçadores"),
                new KeyValuePair<string, string>("Target: ", "Alvo: "),
                new KeyValuePair<string, string>("Reward: ", "Recompensa: "),
                new KeyValuePair<string, string>("Hunters: ", "Caçadores: "),
                new KeyValuePair<string, string>("Active time: ", "Tempo ativo: "),
                new KeyValuePair<string, string>("Effective duration: ", "Duração efetiva: ")
            };

            string result = value;
            // Worked example: "Reward claimed: 3 Coins" from the first pass becomes "Recompensa
            // resgatada: 3 Coins". A phrase such as "Reward: 2" matches only its "Reward: " entry,
            // because the longer reward phrases above do not occur in it.
            foreach (KeyValuePair<string, string> replacement in replacements) result = result.Replace(replacement.Key, replacement.Value);
            // Text that matches no key is returned exactly as the first pass left it.
            return result;
        }

        /// <summary>
        /// Lookup table for Text, keyed by the exact English interface string. It is separate from
        /// the message replacement tables, so a phrase used both as a label and inside a received
        /// message needs an entry in both places. Keys must be unique, because a repeated key makes
        /// the initializer throw when the class is first used, which breaks every member. The table
        /// is filled once and only read afterwards.
        /// </summary>
        private static readonly Dictionary<string, string> BrazilianPortuguese =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Bounty Contract Board", "Quadro de contratos de recompensa" },
                { "The reward is held in escrow. Contract time only advances while the target is online.", "A recompensa fica em depósito. O tempo do contrato só avança enquanto o alvo estiver conectado." },
                { "Publish", "Publicar" },
                { "Contracts and claims", "Contratos e resgates" },
                { "Players", "Jogadores" },
                { "Global registry", "Registro global" },
                { "Refresh", "Atualizar" },
                { "Close", "Fechar" },
                { "1. Target player:", "1. Jogador alvo:" },
                { "No other players are available.", "Não há outros jogadores disponíveis." },
                { "2. Reward item from your inventory:", "2. Item de recompensa do seu inventário:" },
                { "Amount to deposit:", "Quantidade a depositar:" },
                { "Matching available: ", "Disponível igual: " },
                { "Selected reward", "Recompensa selecionada" },
                { "Required bond", "Caução obrigatória" },
                { "Available: ", "Disponível: " },
                { "3. Maximum hunters:", "3. Máximo de caçadores:" },
                { "4. Contract duration:", "4. Duração do contrato:" },
                { "1 day", "1 dia" },
                { "3 days", "3 dias" },
                { "7 days", "7 dias" },
                { "Custom duration (minutes):", "Duração personalizada (minutos):" },
                { "0 = permanent", "0 = permanente" },
                { "Your open contracts: ", "Seus contratos abertos: " },
                { " (completed contracts awaiting claims also use a slot)", " (contratos concluídos aguardando resgate também ocupam uma vaga)" },
                { "The bond is returned when the contract ends normally. It is only lost if you cancel after a hunter has accepted.", "A caução é devolvida quando o contrato termina normalmente. Só é perdida se você cancelar depois que um caçador tiver aceitado." },
                { "Open assassination contracts", "Abrir contratos de recompensa" },
                { "Deposit reward + bond and publish", "Depositar recompensa + caução e publicar" },
                { "No items are available to deposit.", "Você não possui itens para depositar." },
                { "Select a reward item.", "Selecione um item de recompensa." },
                { "Enter a valid reward amount.", "Informe uma quantidade válida para a recompensa." },
                { "Enter a valid duration.", "Informe uma duração válida." },
                { "Checking and depositing ", "Verificando e depositando " },
                { " + bond of ", " + caução de " },
                { "No active contracts or pending rewards exist.", "Não há contratos ativos nem recompensas pendentes." },
                { "COMPLETED CONTRACT: ", "CONTRATO CONCLUÍDO: " },
                { "TARGET: ", "ALVO: " },
                { "Pending / claimed reward", "Recompensa pendente / resgatada" },
                { "Contract reward", "Recompensa do contrato" },
                { "Claimed", "Resgatada" },
                { "Deposited", "Depositada" },
                { "Creator: ", "Criador: " },
                { "Bond", "Caução" },
                { "Hunters: ", "Caçadores: " },
                { " active, ", " ativos, " },
                { " eliminated, ", " eliminados, " },
                { " slots used", " vagas usadas" },
                { "Active time remaining: ", "Tempo ativo restante: " },
                { "Duration: permanent", "Duração: permanente" },
                { "Active hunters: ", "Caçadores ativos: " },
                { "Eliminated by target: ", "Eliminados pelo alvo: " },
                { " | Winner: ", " | Vencedor: " },
                { "None", "Nenhum" },
                { "CLAIM REWARD", "RESGATAR RECOMPENSA" },
                { "RECOVER BOND", "RECUPERAR CAUÇÃO" },
                { "Leave contract", "Abandonar contrato" },
                { "Accept contract", "Aceitar contrato" },
                { "All slots are filled.", "Todas as vagas estão preenchidas." },
                { "Search player:", "Buscar jogador:" },
                { "The registry is saved per world and character ID.", "O registro é salvo por mundo e ID de personagem." },
                { "No statistics have been recorded yet.", "Ainda não há estatísticas registradas." },
                { "Contracts created: ", "Contratos criados: " },
                { " | Contracts accepted: ", " | Contratos aceitos: " },
                { " | Times targeted: ", " | Vezes como alvo: " },
                { "Hunter victories: ", "Vitórias como caçador: " },
                { " | Hunter deaths: ", " | Mortes como caçador: " },
                { "Target survivals: ", "Sobrevivências como alvo: " },
                { " | Target deaths: ", " | Mortes como alvo: " },
                { " | Hunters eliminated: ", " | Caçadores eliminados: " },
                { "Rewards claimed: ", "Recompensas resgatadas: " },
                { " | Total victories: ", " | Vitórias totais: " },
                { "GLOBAL WORLD SUMMARY", "RESUMO GLOBAL DO MUNDO" },
                { "RECENT HISTORY", "HISTÓRICO RECENTE" },
                { "Loading history from the server...", "Carregando histórico do servidor..." },
                { "There are no completed contracts in the registry yet.", "Ainda não há contratos concluídos no registro." },
                { "Published by ", "Publicado por " },
                { " against ", " contra " },
                { "Winner: ", "Vencedor: " },
                { "Reward", "Recompensa" },
                { "Hunters accepted: ", "Caçadores aceitos: " },
                { " | Eliminated: ", " | Eliminados: " },
                { " | Selected duration: ", " | Duração escolhida: " },
                { "Amount: ", "Quantidade: " },
                { " [EQUIPPED]", " [EQUIPADO]" },
                { " [PROHIBITED]", " [PROIBIDO]" },
                { "Hunter victory", "Vitória do caçador" },
                { "The target survived", "O alvo sobreviveu" },
                { "Cancelled by creator", "Cancelado pelo criador" },
                { "Expired without hunters", "Expirou sem caçadores" },
                { "Removed by an administrator", "Removido por administrador" },
                { "No outcome", "Sem resultado" },
                { "ACTIVE", "ATIVO" },
                { "PAUSED", "PAUSADO" },
                { "Timer status: ", "Estado do tempo: " },
                { "% remaining", "% restante" },
                { "permanent", "permanente" },
                { "Unknown date", "Data desconhecida" },
                { "Reward deposited: ", "Recompensa depositada: " },
                { ". Bond deposited: ", ". Caução depositada: " },
                { " Coins. Publishing contract...", " Coins. Publicando contrato..." }
            };
    }
}
