namespace CysaRa.Content
{
    /// <summary>
    /// Who may use a chest or a container vehicle, and any arithmetic that goes with it,
    /// kept free of the game so it can be tested on its own.
    /// </summary>
    internal static class PieceAccessMath
    {
        /// <summary>Not set yet; falls back to the configured default.</summary>
        internal const int Unset = 0;
        /// <summary>Only the builder and admins.</summary>
        internal const int Private = 1;
        /// <summary>The builder's party.</summary>
        internal const int Party = 2;
        /// <summary>The builder's guild.</summary>
        internal const int Guild = 3;
        /// <summary>The builder's party and their guild.</summary>
        internal const int PartyGuild = 4;
        /// <summary>Anyone at all.</summary>
        internal const int Public = 5;

        /// <summary>Not in the same group.</summary>
        internal const int No = 0;
        /// <summary>In the same group.</summary>
        internal const int Yes = 1;
        /// <summary>Not able to be told, which is the same as no.</summary>
        internal const int Unknown = 2;

        /// <summary>The order the choice is cycled through, which is also how it reads least
        /// open to most; kept once here so the setting and the wording cannot disagree.</summary>
        internal static readonly string[] Choices =
        {
            "Private", "Party", "Guild", "Party and guild", "Public",
        };

        internal static bool Valid(int mode) => mode >= Private && mode <= Public;

        /// <summary>The next one, skipping Unset, so the shortcut can never clear a choice.</summary>
        internal static int Next(int mode) => Valid(mode) && mode != Public ? mode + 1 : Private;

        /// <summary>Maps one of <see cref="Choices"/> to its value; anything else to Private,
        /// which is the safe default when the setting is not one this file knows about.</summary>
        internal static int ModeOf(string choice)
        {
            for (int i = 0; i < Choices.Length; i++)
            {
                if (string.Equals(Choices[i], choice, System.StringComparison.OrdinalIgnoreCase))
                    return i + 1;
            }
            return Private;
        }

        /// <summary>What a piece is: its own setting, else (when asked for existing
        /// pieces too) the configured default, else nothing at all.</summary>
        internal static int Effective(int stored, bool applyExisting, int fallback)
        {
            if (Valid(stored)) return stored;
            if (!applyExisting || !Valid(fallback)) return Unset;
            return fallback;
        }

        /// <summary>Whether any relation has to be asked before an answer is clear.</summary>
        internal static bool NeedsParty(int mode) => mode == Party || mode == PartyGuild;
        internal static bool NeedsGuild(int mode) => mode == Guild || mode == PartyGuild;

        /// <summary>Folds two answers into one; either being yes is enough.</summary>
        internal static int Either(int a, int b)
        {
            if (a == Yes || b == Yes) return Yes;
            return a == Unknown || b == Unknown ? Unknown : No;
        }

        /// <param name="party">Whether the asker is in the builder's party.</param>
        /// <param name="guild">Whether the asker is in the builder's guild.</param>
        internal static int Use(int mode, long creator, long player, bool admin, int party, int guild)
        {
            // Nobody built it to be owned by someone, or no restriction, so nothing is taken away.
            if (creator == 0L || !Valid(mode) || mode == Public) return Yes;
            // The builder and an administrator are always in; with nobody to ask, nobody else is.
            if (player != 0L && player == creator) return Yes;
            if (admin) return Yes;
            if (player == 0L) return No;

            switch (mode)
            {
                case Party: return party;
                case Guild: return guild;
                case PartyGuild: return Either(party, guild);
                default: return No;
            }
        }

        /// <summary>Taking a piece down rather than opening it: the same as using it, except that a
        /// public piece may only be taken down by its builder or an admin.</summary>
        internal static int Remove(int mode, long creator, long player, bool admin, int party, int guild)
        {
            if (mode != Public) return Use(mode, creator, player, admin, party, guild);
            return creator == 0L || admin || (player != 0L && player == creator) ? Yes : No;
        }

        /// <summary>Changing who may use a piece rather than using it: only its builder or an admin.</summary>
        internal static bool MayChange(long creator, long player, bool admin)
        {
            return admin || (creator != 0L && player != 0L && player == creator);
        }
    }
}
