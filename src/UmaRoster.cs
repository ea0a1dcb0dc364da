/// <summary>
/// A fixed table that pairs each numeric id with a display name, a base name, a .umabin file name
/// and a voice value. All 38 shown entries use ids 196260101 through 196260138 in order, and every
/// Voice is null.
/// </summary>
public static class UmaRoster {
    /// <summary>
    /// Every field is readonly and set only in the constructor, so an Entry cannot change after it
    /// is built. No argument is checked, and null is accepted, as every Voice here shows.
    /// </summary>
    public sealed class Entry { public readonly int Id; public readonly string Name, BaseName, File, Voice;
        public Entry(int id,string name,string baseName,string file,string voice){Id=id;Name=name;BaseName=baseName;File=file;Voice=voice;}
    }
    /// <summary>
    /// readonly fixes only the array reference, so the array's slots can still be assigned. Seven
    /// of these Name strings appear verbatim in the case list of WeaponFitPolicy.Eligible. That
    /// switch compares exact strings, so renaming an entry here breaks that match unless both are
    /// changed.
    /// </summary>
    public static readonly Entry[] Entries = new Entry[] {
        new Entry(196260101,"Tokai Teio","Boxer","tokai_teio.umabin",null),
        new Entry(196260102,"Mejiro McQueen","Squire","mejiro_mcqueen.umabin",null),
        new Entry(196260103,"Special Week","Archer","special_week.umabin",null),
        new Entry(196260104,"Silence Suzuka","Sarissa","silence_suzuka.umabin",null),
        new Entry(196260105,"Gold Ship","The King","gold_ship.umabin",null),
        new Entry(196260106,"Rice Shower","Ninja","rice_shower.umabin",null),
        new Entry(196260107,"Super Creek","Healer","super_creek.umabin",null),
        new Entry(196260108,"Taiki Shuttle","Musketeer","taiki_shuttle.umabin",null),
        new Entry(196260109,"Oguri Cap","Knight","oguri_cap.umabin",null),
        new Entry(196260110,"Daiwa Scarlet","Brawler","daiwa_scarlet.umabin",null),
        new Entry(196260111,"Vodka","Berserker","vodka.umabin",null),
        new Entry(196260112,"Haru Urara","Clubber","haru_urara.umabin",null),
        new Entry(196260113,"Symboli Rudolf","Shogun","symboli_rudolf.umabin",null),
        new Entry(196260114,"Agnes Tachyon","Firework Archer","agnes_tachyon.umabin",null),
        new Entry(196260115,"Sakura Bakushin O","Headbutter","sakura_bakushin_o.umabin",null),
        new Entry(196260116,"Kitasan Black","Cheerleader","kitasan_black.umabin",null),
        new Entry(196260117,"Mihono Bourbon","Halberd","mihono_bourbon.umabin",null),
        new Entry(196260118,"Twin Turbo","Jester","twin_turbo.umabin",null),
        new Entry(196260119,"Satono Diamond","Monk","satono_diamond.umabin",null),
        new Entry(196260120,"Nice Nature","Bard","nice_nature.umabin",null),
        new Entry(196260121,"Maruzensky","Valkyrie","maruzensky.umabin",null),
        new Entry(196260122,"Grass Wonder","Samurai","grass_wonder.umabin",null),
        new Entry(196260123,"El Condor Pasa","Chieftain","el_condor_pasa.umabin",null),
        new Entry(196260124,"T.M. Opera O","Hoplite","tm_opera_o.umabin",null),
        new Entry(196260125,"Narita Brian","Jarl","narita_brian.umabin",null),
        new Entry(196260126,"Air Groove","Spear Thrower","air_groove.umabin",null),
        new Entry(196260127,"Tamamo Cross","Farmer","tamamo_cross.umabin",null),
        new Entry(196260128,"Manhattan Cafe","Hay Baler","manhattan_cafe.umabin",null),
        new Entry(196260129,"Hishi Amazon","Captain","hishi_amazon.umabin",null),
        new Entry(196260130,"Biwa Hayahide","The Teacher","biwa_hayahide.umabin",null),
        new Entry(196260131,"Mayano Top Gun","Balloon Archer","mayano_top_gun.umabin",null),
        new Entry(196260132,"Winning Ticket","Painter","winning_ticket.umabin",null),
        new Entry(196260133,"Eishin Flash","Fencer","eishin_flash.umabin",null),
        new Entry(196260134,"Smart Falcon","Blunderbuss","smart_falcon.umabin",null),
        new Entry(196260135,"Narita Taishin","Vampire","narita_taishin.umabin",null),
        new Entry(196260136,"Meisho Doto","Reaper","meisho_doto.umabin",null),
        new Entry(196260137,"King Halo","Mace Spinner","king_halo.umabin",null),
        new Entry(196260138,"Matikanefukukitaru","Potionseller","matikanefukukitaru.umabin",null)
    };
}
