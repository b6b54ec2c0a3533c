/*
 * Gives each of the 64 named founder chemicals a display name, a starting class, energy, taste and
 * toxicity, and the organ number that makes it. OpenGenes reads these tables to build the
 * founders' chemical genes. Ids outside the tables fall back to a built name, class none and organ
 * 0.
 */
namespace Buddies.Evolution.Organism
{
	public static class ChemNames
	{
		public const int N_NAMED = 64;

		/// <summary>
		/// Ids from 0 to NAMES.Length-1 index the table; any other id, negative ones included, gets
		/// a built name such as "chemical 70".
		/// </summary>
		public static string Name(int id)
		{
			return id >= 0 && id < NAMES.Length ? NAMES[id] : "chemical " + id;
		}

		/// <summary>
		/// Overwrites the class, energy and taste slots of v, and for ids 7 and 49 also the toxic
		/// organ and harm. Every other slot keeps what the caller wrote, which is why
		/// OpenGenes.Founder sets organ 64 first. An id matched by no case and no default range
		/// gets class none, energy 0 and no taste.
		/// </summary>
		internal static void Properties(int id, int[] v)
		{
			int cls = 0, energy = 0, taste = 0;
			switch (id)
			{
				case 0: case 2: case 5: case 6: case 15: cls = OpenGenes.CLASS_CELL; break;
				case 1: cls = OpenGenes.CLASS_NUTRIENT; energy = 16; taste = OpenGenes.TASTE_SWEET; break;
				case 3: case 4: case 11: case 12: case 14: cls = OpenGenes.CLASS_TRANSMITTER; break;
				case 7: cls = OpenGenes.CLASS_TOXIN; taste = OpenGenes.TASTE_BITTER; break;
				case 8: cls = OpenGenes.CLASS_MEDICINE; taste = OpenGenes.TASTE_BITTER; break;
				case 9: case 10: case 13: case 36: case 52: case 53: case 54: case 55: cls = OpenGenes.CLASS_HORMONE; break;
				case 24: case 39: case 46: case 62: cls = OpenGenes.CLASS_NUTRIENT; energy = 32; break;
				case 42: cls = OpenGenes.CLASS_NUTRIENT; energy = 16; taste = OpenGenes.TASTE_SWEET; break;
				case 43: cls = OpenGenes.CLASS_NUTRIENT; energy = 16; break;
				case 44: cls = OpenGenes.CLASS_NUTRIENT; energy = 32; break;
				case 45: case 47: case 48: case 63: cls = OpenGenes.CLASS_NUTRIENT; energy = 12; break;
				// Id 41 is a nutrient but keeps an energy of 0.
				case 41: cls = OpenGenes.CLASS_NUTRIENT;
					break;
				case 49: case 50: cls = OpenGenes.CLASS_TOXIN; taste = OpenGenes.TASTE_SALT; break;
				case 25: case 51: case 61:
					cls = OpenGenes.CLASS_IMMUNE; break;
				default:
					if ((id >= 16 && id <= 23) || id == 32 || id == 33 || id == 34 || id == 35 || id == 58)
						cls = OpenGenes.CLASS_DRIVE;
					else if (id == 26 || id == 27 || id == 28 || id == 29 || id == 30 || id == 31 || id == 56 || id == 57 || id == 60)
						cls = OpenGenes.CLASS_TRANSMITTER;
					break;
			}
			v[OpenGenes.C_CLASS] = cls;
			v[OpenGenes.C_ENERGY] = energy;
			v[OpenGenes.C_TASTE] = taste;
			// Toxin 7 harms organ 4 and toxin 49 harms organ 0, one point each; toxin 50 keeps
			// whatever organ the caller set.
			if (id == 7) { v[OpenGenes.C_TOX_ORGAN] = 4; v[OpenGenes.C_HARM] = 1; }
			if (id == 49) { v[OpenGenes.C_TOX_ORGAN] = 0; v[OpenGenes.C_HARM] = 1; }
		}

		/// <summary>
		/// Gives the organ passed to GeneHeader.Mk for each missing founder chemical; any id not
		/// listed gets 0.
		/// </summary>
		internal static int MakerOrgan(int id)
		{
			if (id == 1 || id == 24 || id == 49 || id == 50 || id == 7) return 4;
			if (id >= 42 && id <= 45) return 3;
			if (id == 46) return 9;
			if (id == 48 || id == 47) return 8;
			if (id == 5 || id == 6) return 6;
			if (id == 41) return 7;
			if (id == 9 || id == 10) return 14;
			if (id == 52 || id == 53) return 15;
			if (id == 36 || id == 54 || id == 55) return 13;
			if (id == 25 || id == 51 || id == 61) return 10;
			if (id == 39 || id == 62 || id == 63) return 2;
			if (id == 2 || id == 0 || id == 15) return 1;
			return 0;
		}

		internal static int BuildChromOf(int id)
		{
			return 0;
		}

		/// <summary>
		/// Indexed by chemical id; its length bounds the ids that Name resolves.
		/// </summary>
		public static readonly string[] NAMES =
		{
			"ageing", "glucose", "ATP", "reward", "punish", "oxygen", "CO2", "toxin", "heal",
			"adrenalin", "cortisol", "serotonin", "dopamine", "oxytocin", "novelty", "develop",
			"hunger", "fatigue", "pain", "fear", "loneliness", "boredom", "curiosity", "mastery",
			"glycogen", "lymph", "comfort", "presence", "solace", "craft", "make", "nestle",
			"thirst", "link", "nurture", "contest", "link hormone", "recovery", "compiling",
			"store", "litter", "water", "gut sugar", "gut starch", "gut fat", "gut protein",
			"fat", "amino acids", "muscle", "ammonia", "urea", "sickness", "growth", "pace",
			"sire", "carrier", "relief", "bond", "protein hunger", "maintenance", "satiety", "memory",
			"young's fat", "young's amino acids",
		};
	}
}
