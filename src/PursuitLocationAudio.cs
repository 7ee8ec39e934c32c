/*
 * Turns spoken pursuit radio traffic into dispatcher responses: a location report is searched for
 * a travel direction and a known street, then answered with a spliced scanner audio sequence, an
 * on-screen notification and a log line. Lost-visual reports start a short question chain held in
 * two static fields: the handlers arm a pending follow-up with an expiry, and ApplyPendingFollowup
 * rewrites the intent of the next matching command so the answer reaches the right handler. Street
 * aliases come from a pipe-separated text file cached for thirty seconds, with the built-in
 * Streets table used when that file yields nothing. Suspect behaviour updates map an intent string
 * to audio clips, a label and, for three intents, the PIT-authorized flag. Text is matched through
 * NormalizeSpeech so punctuation and spacing in recognized speech do not block a match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rage;

namespace AIDispatch
{
    /// <summary>
    /// Pursuit-location helpers: lost-visual / last-known-location updates,
    /// pursuit location updates and suspect behaviour updates.
    /// </summary>
    internal static class PursuitLocationAudio
    {
        /// <summary>
        /// One street entry: Key names the street's audio clip (street_&lt;Key&gt;.wav) and is what
        /// the parsers return, Display is the text shown to the player, and Aliases are the spoken
        /// forms searched for in recognized text.
        /// </summary>
        private sealed class StreetName
        {
            /// <summary>
            /// StreetDisplay compares keys case-insensitively, but BuildAudioSequence inserts them
            /// as-is into a file name, so a key from the runtime file must match its clip name.
            /// </summary>
            public string Key;
            public string Display;
            /// <summary>
            /// Aliases are normalized at match time, so "adam s apple" here matches speech written
            /// as "Adam's Apple".
            /// </summary>
            public string[] Aliases;

            public StreetName(string key, string display, string[] aliases)
            {
                Key = key;
                Display = display;
                Aliases = aliases;
            }
        }

        // When AIDispatch_PursuitRoadNames.txt exists, runtime aliases come from
        // that file. Format:
        //   key|DisplayName|alias1;alias2;alias3
        // The fallback street list below is only used when the runtime
        // file cannot be loaded.
        private static StreetName[] _runtimeStreets;
        /// <summary>
        /// Time of the last street list load; GetStreets reuses the cached list for 30 seconds
        /// after this, then tries the file again.
        /// </summary>
        private static DateTime _runtimeStreetsLoadedAtUtc = DateTime.MinValue;

        // Pending pursuit follow-up question and when it expires.
        private static string _pendingFollowup = "";
        /// <summary>
        /// Expiry for _pendingFollowup, DateTime.MinValue when nothing is pending. Only one
        /// follow-up exists at a time; arming a new one replaces the old one.
        /// </summary>
        private static DateTime _pendingUntilUtc = DateTime.MinValue;

        /// <summary>
        /// Built-in alias table, used when the runtime file is absent or has no valid lines. Order
        /// matters for ties: ExtractStreetKey keeps the first entry whose alias reaches the longest
        /// match, so in this table "greenwich" alone resolves to greenwich_parkway and "mount haan"
        /// alone to mount_haan_drive.
        /// </summary>
        private static readonly StreetName[] Streets = new StreetName[]
        {
            new StreetName("hillcrest_ridge_access_road", "Hillcrest Ridge Access Road", new string[]{"hillcrest ridge access road","hillcrest ridge access rd","hillcrest ridge access"}),
            new StreetName("prosperity_street_promenade", "Prosperity Street Promenade", new string[]{"prosperity street promenade","prosperity st promenade","prosperity street"}),
            new StreetName("fort_zancudo_approach_road", "Fort Zancudo Approach Road", new string[]{"fort zancudo approach road","fort zancudo approach rd","fort zancudo approach"}),
            new StreetName("south_boulevard_del_perro", "South Boulevard Del Perro", new string[]{"south boulevard del perro","south blvd del perro"}),
            new StreetName("roy_lowenstein_boulevard", "Roy Lowenstein Boulevard", new string[]{"roy lowenstein boulevard","roy lowenstein blvd","roy lowenstein"}),
            new StreetName("mad_wayne_thunder_drive", "Mad Wayne Thunder Drive", new string[]{"mad wayne thunder drive","mad wayne thunder dr","mad wayne thunder"}),
            new StreetName("adam_s_apple_boulevard", "Adam's Apple Boulevard", new string[]{"adam s apple boulevard","adam s apple blvd","adam s apple"}),
            new StreetName("elysian_fields_freeway", "Elysian Fields Freeway", new string[]{"elysian fields freeway","elysian fields fwy","elysian fields"}),
            new StreetName("miriam_turner_overpass", "Miriam Turner Overpass", new string[]{"miriam turner overpass"}),
            new StreetName("west_eclipse_boulevard", "West Eclipse Boulevard", new string[]{"west eclipse boulevard","west eclipse blvd","west eclipse"}),
            new StreetName("cholla_springs_avenue", "Cholla Springs Avenue", new string[]{"cholla springs avenue","cholla springs ave","cholla springs"}),
            new StreetName("grapeseed_main_street", "Grapeseed Main Street", new string[]{"grapeseed main street","grapeseed main st","grapeseed main"}),
            new StreetName("lake_vinewood_estates", "Lake Vinewood Estates", new string[]{"lake vinewood estates"}),
            new StreetName("las_lagunas_boulevard", "Las Lagunas Boulevard", new string[]{"las lagunas boulevard","las lagunas blvd","las lagunas"}),
            new StreetName("little_bighorn_avenue", "Little Bighorn Avenue", new string[]{"little bighorn avenue","little bighorn ave","little bighorn"}),
            new StreetName("mirror_park_boulevard", "Mirror Park Boulevard", new string[]{"mirror park boulevard","mirror park blvd","mirror park"}),
            new StreetName("morningwood_boulevard", "Morningwood Boulevard", new string[]{"morningwood boulevard","morningwood blvd","morningwood"}),
            new StreetName("picture_perfect_drive", "Picture Perfect Drive", new string[]{"picture perfect drive","picture perfect dr","picture perfect"}),
            new StreetName("south_mo_milton_drive", "South Mo Milton Drive", new string[]{"south mo milton drive","south mo milton dr","south mo milton"}),
            new StreetName("south_shambles_street", "South Shambles Street", new string[]{"south shambles street","south shambles st","south shambles"}),
            new StreetName("zancudo_grande_valley", "Zancudo Grande Valley", new string[]{"zancudo grande valley"}),
            new StreetName("mount_vinewood_drive", "Mount Vinewood Drive", new string[]{"mount vinewood drive","mount vinewood dr","mt vinewood drive","mount vinewood"}),
            new StreetName("north_rockford_drive", "North Rockford Drive", new string[]{"north rockford drive","north rockford dr","north rockford"}),
            new StreetName("north_sheldon_avenue", "North Sheldon Avenue", new string[]{"north sheldon avenue","north sheldon ave","north sheldon"}),
            new StreetName("south_arsenal_street", "South Arsenal Street", new string[]{"south arsenal street","south arsenal st","south arsenal"}),
            new StreetName("south_rockford_drive", "South Rockford Drive", new string[]{"south rockford drive","south rockford dr","south rockford"}),
            new StreetName("algonquin_boulevard", "Algonquin Boulevard", new string[]{"algonquin boulevard","algonquin blvd","algonquin"}),
            new StreetName("banham_canyon_drive", "Banham Canyon Drive", new string[]{"banham canyon drive","banham canyon dr","banham canyon"}),
            new StreetName("baytree_canyon_road", "Baytree Canyon Road", new string[]{"baytree canyon road","baytree canyon rd","baytree canyon"}),
            new StreetName("boulevard_del_perro", "Boulevard Del Perro", new string[]{"boulevard del perro","blvd del perro"}),
            new StreetName("conquistador_street", "Conquistador Street", new string[]{"conquistador street","conquistador st","conquistador"}),
            new StreetName("dutch_london_street", "Dutch London Street", new string[]{"dutch london street","dutch london st","dutch london"}),
            new StreetName("east_galileo_avenue", "East Galileo Avenue", new string[]{"east galileo avenue","east galileo ave","east galileo"}),
            new StreetName("el_rancho_boulevard", "El Rancho Boulevard", new string[]{"el rancho boulevard","el rancho blvd","el rancho","rancho boulevard","rancho blvd","rancho"}),
            new StreetName("exceptionalists_way", "Exceptionalists Way", new string[]{"exceptionalists way","exceptionalists"}),
            new StreetName("great_ocean_highway", "Great Ocean Highway", new string[]{"great ocean highway","great ocean hwy","great ocean"}),
            new StreetName("innocence_boulevard", "Innocence Boulevard", new string[]{"innocence boulevard","innocence blvd","innocence"}),
            new StreetName("lake_vinewood_drive", "Lake Vinewood Drive", new string[]{"lake vinewood drive","lake vinewood dr","lake vinewood"}),
            new StreetName("mountain_view_drive", "Mountain View Drive", new string[]{"mountain view drive","mountain view dr","mountain view"}),
            new StreetName("north_archer_avenue", "North Archer Avenue", new string[]{"north archer avenue","north archer ave","north archer"}),
            new StreetName("north_conker_avenue", "North Conker Avenue", new string[]{"north conker avenue","north conker ave","north conker"}),
            new StreetName("orchardville_avenue", "Orchardville Avenue", new string[]{"orchardville avenue","orchardville ave","orchardville"}),
            new StreetName("san_vitus_boulevard", "San Vitus Boulevard", new string[]{"san vitus boulevard","san vitus blvd","san vitus"}),
            new StreetName("vinewood_park_drive", "Vinewood Park Drive", new string[]{"vinewood park drive","vinewood park dr","vinewood park"}),
            new StreetName("west_galileo_avenue", "West Galileo Avenue", new string[]{"west galileo avenue","west galileo ave","west galileo"}),
            new StreetName("abe_milton_parkway", "Abe Milton Parkway", new string[]{"abe milton parkway","abe milton pkwy","abe milton","ed milton parkway","ed milton pkwy","ed milton","milton parkway","milton pkwy"}),
            new StreetName("el_burro_boulevard", "El Burro Boulevard", new string[]{"el burro boulevard","el burro blvd","el burro"}),
            new StreetName("los_santos_freeway", "Los Santos Freeway", new string[]{"los santos freeway","los santos fwy","los santos"}),
            new StreetName("lower_power_street", "Lower Power Street", new string[]{"lower power street","lower power st","lower power","low power street","low power"}),
            new StreetName("procopio_promenade", "Procopio Promenade", new string[]{"procopio promenade","procopio"}),
            new StreetName("vespucci_boulevard", "Vespucci Boulevard", new string[]{"vespucci boulevard","vespucci blvd","vespucci"}),
            new StreetName("vinewood_boulevard", "Vinewood Boulevard", new string[]{"vinewood boulevard","vinewood blvd","vinewood"}),
            new StreetName("capital_boulevard", "Capital Boulevard", new string[]{"capital boulevard","capital blvd","capital"}),
            new StreetName("cavalry_boulevard", "Cavalry Boulevard", new string[]{"cavalry boulevard","cavalry blvd","cavalry"}),
            new StreetName("chupacabra_street", "Chupacabra Street", new string[]{"chupacabra street","chupacabra st","chupacabra"}),
            new StreetName("del_perro_freeway", "Del Perro Freeway", new string[]{"del perro freeway","del perro fwy","del perro"}),
            new StreetName("east_mirror_drive", "East Mirror Drive", new string[]{"east mirror drive","east mirror dr","east mirror"}),
            new StreetName("eclipse_boulevard", "Eclipse Boulevard", new string[]{"eclipse boulevard","eclipse blvd","eclipse"}),
            new StreetName("greenwich_parkway", "Greenwich Parkway", new string[]{"greenwich parkway","greenwich pkwy","greenwich"}),
            new StreetName("imagination_court", "Imagination Court", new string[]{"imagination court","imagination ct","imagination"}),
            new StreetName("kimble_hill_drive", "Kimble Hill Drive", new string[]{"kimble hill drive","kimble hill dr","kimble hill"}),
            new StreetName("la_puerta_freeway", "La Puerta Freeway", new string[]{"la puerta freeway","la puerta fwy","la puerta"}),
            new StreetName("north_calafia_way", "North Calafia Way", new string[]{"north calafia way","north calafia"}),
            new StreetName("occupation_avenue", "Occupation Avenue", new string[]{"occupation avenue","occupation ave","occupation"}),
            new StreetName("prosperity_street", "Prosperity Street", new string[]{"prosperity street","prosperity st","prosperity"}),
            new StreetName("red_desert_avenue", "Red Desert Avenue", new string[]{"red desert avenue","red desert ave","red desert"}),
            new StreetName("route_68_approach", "Route 68 Approach", new string[]{"route 68 approach"}),
            new StreetName("strangeways_drive", "Strangeways Drive", new string[]{"strangeways drive","strangeways dr","strangeways"}),
            new StreetName("strawberry_avenue", "Strawberry Avenue", new string[]{"strawberry avenue","strawberry ave","strawberry"}),
            new StreetName("west_mirror_drive", "West Mirror Drive", new string[]{"west mirror drive","west mirror dr","west mirror"}),
            new StreetName("whispymound_drive", "Whispymound Drive", new string[]{"whispymound drive","whispymound dr","whispymound"}),
            new StreetName("armadillo_avenue", "Armadillo Avenue", new string[]{"armadillo avenue","armadillo ave","armadillo"}),
            new StreetName("bay_city_incline", "Bay City Incline", new string[]{"bay city incline","bay city"}),
            new StreetName("chianski_passage", "Chianski Passage", new string[]{"chianski passage"}),
            new StreetName("cockingend_drive", "Cockingend Drive", new string[]{"cockingend drive","cockingend dr","cockingend"}),
            new StreetName("east_joshua_road", "East Joshua Road", new string[]{"east joshua road","east joshua rd","east joshua"}),
            new StreetName("grapeseed_avenue", "Grapeseed Avenue", new string[]{"grapeseed avenue","grapeseed ave","grapeseed"}),
            new StreetName("hillcrest_avenue", "Hillcrest Avenue", new string[]{"hillcrest avenue","hillcrest ave","hillcrest"}),
            new StreetName("jamestown_street", "Jamestown Street", new string[]{"jamestown street","jamestown st","jamestown"}),
            new StreetName("macdonald_street", "Macdonald Street", new string[]{"macdonald street","macdonald st","macdonald"}),
            new StreetName("mount_haan_drive", "Mount Haan Drive", new string[]{"mount haan drive","mount haan dr","mt haan drive","mount haan"}),
            new StreetName("paleto_boulevard", "Paleto Boulevard", new string[]{"paleto boulevard","paleto blvd","paleto"}),
            new StreetName("palomino_freeway", "Palomino Freeway", new string[]{"palomino freeway","palomino fwy","palomino"}),
            new StreetName("sam_austin_drive", "Sam Austin Drive", new string[]{"sam austin drive","sam austin dr","sam austin"}),
            new StreetName("tangerine_street", "Tangerine Street", new string[]{"tangerine street","tangerine st","tangerine"}),
            new StreetName("zancudo_barranca", "Zancudo Barranca", new string[]{"zancudo barranca"}),
            new StreetName("abattoir_avenue", "Abattoir Avenue", new string[]{"abattoir avenue","abattoir ave","abattoir"}),
            new StreetName("ace_jones_drive", "Ace Jones Drive", new string[]{"ace jones drive","ace jones dr","ace jones"}),
            new StreetName("autopia_parkway", "Autopia Parkway", new string[]{"autopia parkway","autopia pkwy","autopia"}),
            new StreetName("bay_city_avenue", "Bay City Avenue", new string[]{"bay city avenue","bay city ave","bay city"}),
            new StreetName("cascabel_avenue", "Cascabel Avenue", new string[]{"cascabel avenue","cascabel ave","cascabel"}),
            new StreetName("cat_claw_avenue", "Cat-Claw Avenue", new string[]{"cat claw avenue","cat claw ave","cat claw"}),
            new StreetName("covenant_avenue", "Covenant Avenue", new string[]{"covenant avenue","covenant ave","covenant"}),
            new StreetName("dry_dock_street", "Dry Dock Street", new string[]{"dry dock street","dry dock st","dry dock"}),
            new StreetName("dunstable_drive", "Dunstable Drive", new string[]{"dunstable drive","dunstable dr","dunstable"}),
            new StreetName("fantastic_place", "Fantastic Place", new string[]{"fantastic place","fantastic pl","fantastic"}),
            new StreetName("greenwich_place", "Greenwich Place", new string[]{"greenwich place","greenwich pl","greenwich"}),
            new StreetName("invention_court", "Invention Court", new string[]{"invention court","invention ct","invention"}),
            new StreetName("magellan_avenue", "Magellan Avenue", new string[]{"magellan avenue","magellan ave","magellan"}),
            new StreetName("marathon_avenue", "Marathon Avenue", new string[]{"marathon avenue","marathon ave","marathon"}),
            new StreetName("melanoma_street", "Melanoma Street", new string[]{"melanoma street","melanoma st","melanoma"}),
            new StreetName("mount_haan_road", "Mount Haan Road", new string[]{"mount haan road","mount haan rd","mt haan road","mount haan"}),
            new StreetName("olympic_freeway", "Olympic Freeway", new string[]{"olympic freeway","olympic fwy","olympic"}),
            new StreetName("palomino_avenue", "Palomino Avenue", new string[]{"palomino avenue","palomino ave","palomino"}),
            new StreetName("peaceful_street", "Peaceful Street", new string[]{"peaceful street","peaceful st","peaceful"}),
            new StreetName("sinners_passage", "Sinners Passage", new string[]{"sinners passage"}),
            new StreetName("smoke_tree_road", "Smoke Tree Road", new string[]{"smoke tree road","smoke tree rd","smoke tree"}),
            new StreetName("wild_oats_drive", "Wild Oats Drive", new string[]{"wild oats drive","wild oats dr","wild oats"}),
            new StreetName("alhambra_drive", "Alhambra Drive", new string[]{"alhambra drive","alhambra dr","alhambra"}),
            new StreetName("amarillo_vista", "Amarillo Vista", new string[]{"amarillo vista","amarillo"}),
            new StreetName("barbareno_road", "Barbareno Road", new string[]{"barbareno road","barbareno rd","barbareno"}),
            new StreetName("buen_vino_road", "Buen Vino Road", new string[]{"buen vino road","buen vino rd","buen vino"}),
            new StreetName("clinton_avenue", "Clinton Avenue", new string[]{"clinton avenue","clinton ave","clinton"}),
            new StreetName("dunstable_lane", "Dunstable Lane", new string[]{"dunstable lane","dunstable ln","dunstable"}),
            new StreetName("eastbourne_way", "Eastbourne Way", new string[]{"eastbourne way","eastbourne"}),
            new StreetName("el_gordo_drive", "El Gordo Drive", new string[]{"el gordo drive","el gordo dr","el gordo"}),
            new StreetName("hangman_avenue", "Hangman Avenue", new string[]{"hangman avenue","hangman ave","hangman"}),
            new StreetName("liberty_street", "Liberty Street", new string[]{"liberty street","liberty st","liberty"}),
            new StreetName("lindsay_circus", "Lindsay Circus", new string[]{"lindsay circus","lindsay"}),
            new StreetName("movie_star_way", "Movie Star Way", new string[]{"movie star way","movie star"}),
            new StreetName("new_empire_way", "New Empire Way", new string[]{"new empire way","new empire"}),
            new StreetName("normandy_drive", "Normandy Drive", new string[]{"normandy drive","normandy dr","normandy"}),
            new StreetName("panorama_drive", "Panorama Drive", new string[]{"panorama drive","panorama dr","panorama"}),
            new StreetName("popular_street", "Popular Street", new string[]{"popular street","popular st","popular"}),
            new StreetName("procopio_drive", "Procopio Drive", new string[]{"procopio drive","procopio dr","procopio"}),
            new StreetName("richman_street", "Richman Street", new string[]{"richman street","richman st","richman"}),
            new StreetName("rockford_drive", "Rockford Drive", new string[]{"rockford drive","rockford dr","rockford"}),
            new StreetName("sandcastle_way", "Sandcastle Way", new string[]{"sandcastle way","sandcastle"}),
            new StreetName("senora_freeway", "Senora Freeway", new string[]{"senora freeway","senora fwy","senora"}),
            new StreetName("spanish_avenue", "Spanish Avenue", new string[]{"spanish avenue","spanish ave","spanish"}),
            new StreetName("sustancia_road", "Sustancia Road", new string[]{"sustancia road","sustancia rd","sustancia"}),
            new StreetName("utopia_gardens", "Utopia Gardens", new string[]{"utopia gardens"}),
            new StreetName("zancudo_avenue", "Zancudo Avenue", new string[]{"zancudo avenue","zancudo ave","zancudo"}),
            new StreetName("americano_way", "Americano Way", new string[]{"americano way","americano","americana way","americana"}),
            new StreetName("bridge_street", "Bridge Street", new string[]{"bridge street","bridge st","bridge"}),
            new StreetName("brouge_avenue", "Brouge Avenue", new string[]{"brouge avenue","brouge ave","brouge"}),
            new StreetName("buccaneer_way", "Buccaneer Way", new string[]{"buccaneer way","buccaneer"}),
            new StreetName("caesars_place", "Caesars Place", new string[]{"caesars place","caesars pl","caesars"}),
            new StreetName("calais_avenue", "Calais Avenue", new string[]{"calais avenue","calais ave","calais"}),
            new StreetName("carson_avenue", "Carson Avenue", new string[]{"carson avenue","carson ave","carson"}),
            new StreetName("cassidy_trail", "Cassidy Trail", new string[]{"cassidy trail","cassidy trl","cassidy"}),
            new StreetName("cortes_street", "Cortes Street", new string[]{"cortes street","cortes st","cortes"}),
            new StreetName("cougar_avenue", "Cougar Avenue", new string[]{"cougar avenue","cougar ave","cougar"}),
            new StreetName("decker_street", "Decker Street", new string[]{"decker street","decker st","decker"}),
            new StreetName("duluoz_avenue", "Duluoz Avenue", new string[]{"duluoz avenue","duluoz ave","duluoz"}),
            new StreetName("fenwell_place", "Fenwell Place", new string[]{"fenwell place","fenwell pl","fenwell"}),
            new StreetName("ginger_street", "Ginger Street", new string[]{"ginger street","ginger st","ginger"}),
            new StreetName("greenwich_way", "Greenwich Way", new string[]{"greenwich way","greenwich"}),
            new StreetName("hawick_avenue", "Hawick Avenue", new string[]{"hawick avenue","hawick ave","hawick"}),
            new StreetName("integrity_way", "Integrity Way", new string[]{"integrity way","integrity"}),
            new StreetName("lolita_avenue", "Lolita Avenue", new string[]{"lolita avenue","lolita ave","lolita"}),
            new StreetName("marlowe_drive", "Marlowe Drive", new string[]{"marlowe drive","marlowe dr","marlowe"}),
            new StreetName("meringue_lane", "Meringue Lane", new string[]{"meringue lane","meringue ln","meringue"}),
            new StreetName("meteor_street", "Meteor Street", new string[]{"meteor street","meteor st","meteor"}),
            new StreetName("nikola_avenue", "Nikola Avenue", new string[]{"nikola avenue","nikola ave","nikola"}),
            new StreetName("niland_avenue", "Niland Avenue", new string[]{"niland avenue","niland ave","niland"}),
            new StreetName("portola_drive", "Portola Drive", new string[]{"portola drive","portola dr","portola"}),
            new StreetName("pyrite_avenue", "Pyrite Avenue", new string[]{"pyrite avenue","pyrite ave","pyrite"}),
            new StreetName("signal_street", "Signal Street", new string[]{"signal street","signal st","signal"}),
            new StreetName("sinner_street", "Sinner Street", new string[]{"sinner street","sinner st","sinner"}),
            new StreetName("supply_street", "Supply Street", new string[]{"supply street","supply st","supply"}),
            new StreetName("tackle_street", "Tackle Street", new string[]{"tackle street","tackle st","tackle"}),
            new StreetName("aguja_street", "Aguja Street", new string[]{"aguja street","aguja st","aguja"}),
            new StreetName("amarillo_way", "Amarillo Way", new string[]{"amarillo way","amarillo"}),
            new StreetName("atlee_street", "Atlee Street", new string[]{"atlee street","atlee st","atlee"}),
            new StreetName("calafia_road", "Calafia Road", new string[]{"calafia road","calafia rd","calafia"}),
            new StreetName("catfish_view", "Catfish View", new string[]{"catfish view","catfish"}),
            new StreetName("crusade_road", "Crusade Road", new string[]{"crusade road","crusade rd","crusade"}),
            new StreetName("davis_avenue", "Davis Avenue", new string[]{"davis avenue","davis ave","davis"}),
            new StreetName("didion_drive", "Didion Drive", new string[]{"didion drive","didion dr","didion"}),
            new StreetName("dorset_drive", "Dorset Drive", new string[]{"dorset drive","dorset dr","dorset"}),
            new StreetName("dorset_place", "Dorset Place", new string[]{"dorset place","dorset pl","dorset"}),
            new StreetName("elgin_avenue", "Elgin Avenue", new string[]{"elgin avenue","elgin ave","elgin"}),
            new StreetName("equality_way", "Equality Way", new string[]{"equality way","equality"}),
            new StreetName("galileo_park", "Galileo Park", new string[]{"galileo park"}),
            new StreetName("galileo_road", "Galileo Road", new string[]{"galileo road","galileo rd","galileo"}),
            new StreetName("grove_street", "Grove Street", new string[]{"grove street","grove st","grove"}),
            new StreetName("heritage_way", "Heritage Way", new string[]{"heritage way","heritage"}),
            new StreetName("ineseno_road", "Ineseno Road", new string[]{"ineseno road","ineseno rd","ineseno"}),
            new StreetName("laguna_place", "Laguna Place", new string[]{"laguna place","laguna pl","laguna"}),
            new StreetName("marina_drive", "Marina Drive", new string[]{"marina drive","marina dr","marina"}),
            new StreetName("mirror_place", "Mirror Place", new string[]{"mirror place","mirror pl","mirror"}),
            new StreetName("nikola_place", "Nikola Place", new string[]{"nikola place","nikola pl","nikola"}),
            new StreetName("nowhere_road", "Nowhere Road", new string[]{"nowhere road","nowhere rd","nowhere"}),
            new StreetName("perth_street", "Perth Street", new string[]{"perth street","perth st","perth"}),
            new StreetName("plaice_place", "Plaice Place", new string[]{"plaice place","plaice pl","plaice"}),
            new StreetName("power_street", "Power Street", new string[]{"power street","power st","power","upper power street","upper power"}),
            new StreetName("seaview_road", "Seaview Road", new string[]{"seaview road","seaview rd","seaview"}),
            new StreetName("shank_street", "Shank Street", new string[]{"shank street","shank st","shank"}),
            new StreetName("swiss_street", "Swiss Street", new string[]{"swiss street","swiss st","swiss"}),
            new StreetName("tongva_drive", "Tongva Drive", new string[]{"tongva drive","tongva dr","tongva"}),
            new StreetName("vitus_street", "Vitus Street", new string[]{"vitus street","vitus st","vitus"}),
            new StreetName("voodoo_place", "Voodoo Place", new string[]{"voodoo place","voodoo pl","voodoo"}),
            new StreetName("zancudo_road", "Zancudo Road", new string[]{"zancudo road","zancudo rd","zancudo"}),
            new StreetName("alta_street", "Alta Street", new string[]{"alta street","alta st","alta"}),
            new StreetName("bait_street", "Bait Street", new string[]{"bait street","bait st","bait"}),
            new StreetName("cholla_road", "Cholla Road", new string[]{"cholla road","cholla rd","cholla"}),
            new StreetName("chum_street", "Chum Street", new string[]{"chum street","chum st","chum"}),
            new StreetName("forum_drive", "Forum Drive", new string[]{"forum drive","forum dr","forum"}),
            new StreetName("gentry_lane", "Gentry Lane", new string[]{"gentry lane","gentry ln","gentry"}),
            new StreetName("goma_street", "Goma Street", new string[]{"goma street","goma st","goma"}),
            new StreetName("joshua_road", "Joshua Road", new string[]{"joshua road","joshua rd","joshua"}),
            new StreetName("kortz_drive", "Kortz Drive", new string[]{"kortz drive","kortz dr","kortz"}),
            new StreetName("labor_place", "Labor Place", new string[]{"labor place","labor pl","labor"}),
            new StreetName("lesbos_lane", "Lesbos Lane", new string[]{"lesbos lane","lesbos ln","lesbos"}),
            new StreetName("milton_road", "Milton Road", new string[]{"milton road","milton rd","milton"}),
            new StreetName("mutiny_road", "Mutiny Road", new string[]{"mutiny road","mutiny rd","mutiny"}),
            new StreetName("playa_vista", "Playa Vista", new string[]{"playa vista","playa"}),
            new StreetName("senora_road", "Senora Road", new string[]{"senora road","senora rd","senora"}),
            new StreetName("york_street", "York Street", new string[]{"york street","york st","york"}),
            new StreetName("alta_place", "Alta Place", new string[]{"alta place","alta pl","alta"}),
            new StreetName("carcer_way", "Carcer Way", new string[]{"carcer way","carcer","carser way","carser","car sir way","car sir"}),
            new StreetName("edwood_way", "Edwood Way", new string[]{"edwood way","edwood"}),
            new StreetName("fudge_lane", "Fudge Lane", new string[]{"fudge lane","fudge ln","fudge"}),
            new StreetName("hanger_way", "Hanger Way", new string[]{"hanger way","hanger"}),
            new StreetName("o_neil_way", "O'Neil Way", new string[]{"o neil way","o neil"}),
            new StreetName("raton_pass", "Raton Pass", new string[]{"raton pass","raton"}),
            new StreetName("rub_street", "Rub Street", new string[]{"rub street","rub st"}),
            new StreetName("runway_one", "Runway One", new string[]{"runway one"}),
            new StreetName("senora_way", "Senora Way", new string[]{"senora way","senora"}),
            new StreetName("steele_way", "Steele Way", new string[]{"steele way","steele"}),
            new StreetName("tug_street", "Tug Street", new string[]{"tug street","tug st"}),
            new StreetName("union_road", "Union Road", new string[]{"union road","union rd","union"}),
            new StreetName("glory_way", "Glory Way", new string[]{"glory way","glory"}),
            new StreetName("hardy_way", "Hardy Way", new string[]{"hardy way","hardy"}),
            new StreetName("joad_lane", "Joad Lane", new string[]{"joad lane","joad ln","joad"}),
            new StreetName("tower_way", "Tower Way", new string[]{"tower way","tower"}),
            new StreetName("route_68", "Route 68", new string[]{"route 68"}),
            new StreetName("cox_way", "Cox Way", new string[]{"cox way"})
        };

        /// <summary>
        /// Reinterprets a command as the answer to a pending follow-up question. Returns true only
        /// when it rewrote cmd.Intent, Confidence, Source and Notes; on false the command is
        /// untouched, and a question the text did not answer stays armed until it expires.
        /// </summary>
        public static bool ApplyPendingFollowup(DispatchCommand cmd)
        {
            try
            {
                if (cmd == null) return false;
                // No follow-up armed, so there is nothing to reinterpret.
                if (string.IsNullOrWhiteSpace(_pendingFollowup)) return false;

                // Expired questions are cleared here, lazily on the next command rather than by a
                // timer, so a late answer is treated as ordinary traffic.
                if (DateTime.UtcNow > _pendingUntilUtc)
                {
                    Logger.Log("Pursuit follow-up expired: " + _pendingFollowup);
                    ClearPending();
                    return false;
                }

                // Heard text, raw text and notes are searched together, lowercased for the phrase
                // checks below. If all three are null or empty, t is just two spaces and the next
                // check returns false.
                string t = ((cmd.HeardText ?? "") + " " + (cmd.RawText ?? "") + " " + (cmd.Notes ?? "")).ToLowerInvariant();
                if (string.IsNullOrWhiteSpace(t)) return false;

                // lost_visual_location is armed by HandleLocationUpdate when a lost-visual report
                // had no usable direction or street.
                if (_pendingFollowup == "lost_visual_location")
                {
                    // The "don't know" test runs first because an answer like "not sure, somewhere
                    // on the freeway" would also pass HasLocationInText through "on" and
                    // "freeway".
                    if (IsUnknownLocationAnswer(t))
                    {
                        cmd.Intent = "pursuit_lost_visual_location_unknown";
                        // Math.Max only raises confidence: 0.75 becomes 0.90, while 0.95 stays
                        // 0.95.
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                        cmd.Source = AppendSource(cmd.Source, "pursuit_followup_location_unknown");
                        // Notes is replaced, not appended to.
                        cmd.Notes = "Officer could not provide last known location; continue lost-visual chain to vehicle description.";
                        return true;
                    }

                    // HasLocationInText is broad: besides a direction or a known street it accepts
                    // road words and the whole words "on", "near" or "at", so "near the pier"
                    // counts as a location answer.
                    if (HasLocationInText(t))
                    {
                        cmd.Intent = "pursuit_lost_visual_location";
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                        cmd.Source = AppendSource(cmd.Source, "pursuit_followup_location");
                        // This note contains "last known"; if the command is then passed to
                        // HandleLocationUpdate, that method finds the phrase in Notes and treats
                        // the report as lost visual even when lostVisual is passed as false.
                        cmd.Notes = "Follow-up answer supplied last known location.";
                        return true;
                    }
                }
                else if (_pendingFollowup == "vehicle_description")
                {
                    // Checked before the general rule below, which would otherwise take "unknown"
                    // or "no description" as the description text itself.
                    if (IsNoDescriptionAnswer(t))
                    {
                        cmd.Intent = "pursuit_vehicle_description_unknown";
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.90);
                        cmd.Source = AppendSource(cmd.Source, "pursuit_followup_no_description");
                        cmd.Notes = "Officer could not provide vehicle description; closing lost-visual chain.";
                        return true;
                    }

                    // Any other answer counts as the description unless it looks like a status
                    // change or a service request, so "red sedan, two occupants" is accepted
                    // without any check for vehicle words.
                    if (!IsPureStatusOrServiceRequest(t, cmd.Intent))
                    {
                        cmd.Intent = "pursuit_vehicle_description";
                        // The floor here is 0.86 rather than 0.90, as the test above only rules
                        // answers out instead of recognising a description.
                        cmd.Confidence = Math.Max(cmd.Confidence, 0.86);
                        cmd.Source = AppendSource(cmd.Source, "pursuit_followup_description");
                        cmd.Notes = "Follow-up answer treated as suspect vehicle description.";
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their message only and the method falls through to
                // return false.
                Logger.Log("PursuitLocationAudio.ApplyPendingFollowup failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Handles a pursuit location report. lostVisual comes from the caller but is also forced
        /// true by last-seen wording in the text. Returns true whenever it responded, including
        /// when it only asked for a location; false only when an exception was caught.
        /// </summary>
        public static bool HandleLocationUpdate(DispatchCommand cmd, bool lostVisual)
        {
            try
            {
                // cmd may be null; every field then reads as empty and the method still runs on an
                // empty text.
                string heard = cmd != null ? (cmd.HeardText ?? "") : "";
                string text = heard + " " + (cmd != null ? (cmd.RawText ?? "") : "") + " " + (cmd != null ? (cmd.Notes ?? "") : "");
                string low = text.ToLowerInvariant();

                // Phrases are tested on the lowercased but unnormalized text, so the hyphenated
                // "last-known" is listed separately; the sound-alike "last scene" is matched as
                // well.
                if (ContainsAny(low, "last seen", "last scene", "last known", "last-known"))
                    lostVisual = true;

                // The pursuit status display is started before parsing, so it opens even for a
                // report with no location.
                DispatchRadioUi.StartPursuitStatus();

                // Direction and street are read independently from the same text; either alone is
                // enough for a usable location.
                string dir = ExtractDirection(low);
                string streetKey = ExtractStreetKey(low);
                // Display name for the key, empty when no street matched; it feeds only the
                // notification, while the key drives the audio.
                string street = StreetDisplay(streetKey);
                bool hasUsefulLocation = !string.IsNullOrWhiteSpace(dir) || !string.IsNullOrWhiteSpace(streetKey);

                // Without a location a lost-visual report asks a question, but a plain update
                // falls through and is answered with the heading clip alone and the note "location
                // update".
                if (!hasUsefulLocation)
                {
                    if (lostVisual)
                    {
                        Logger.Log("Pursuit lost visual: no usable direction/street. Asking for last known location. heard='" + Shorten(heard, 120) + "'");
                        Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Lost visual received.~n~~y~Need last known location.~s~");
                        // The next command within 18 seconds is read by ApplyPendingFollowup as
                        // the answer to this question.
                        ArmPending("lost_visual_location", 18);

                        // PlayCustomAudio returns false when the clip did not play, and the second
                        // clip is then tried.
                        if (!ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/lost_visual_ask_location_01.wav"))
                            ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/lost_visual_provide_location_01.wav");

                        return true;
                    }
                }

                // Example: lost visual, "northbound" and vinewood_boulevard give
                // copy_last_seen.wav+direction_northbound.wav+street_vinewood_boulevard.wav, each
                // with the PursuitLocation folder prefix.
                string seq = BuildAudioSequence(lostVisual, dir, streetKey);
                bool playedCustom = false;

                // BuildAudioSequence always returns at least the opening clip, so this check
                // passes and playedCustom mirrors the result of playing the sequence.
                if (!string.IsNullOrWhiteSpace(seq))
                    playedCustom = ScannerAudio.PlayCustomAudio(seq);

                // Generic acknowledgement, played only when the spliced sequence reported that it
                // did not play.
                if (!playedCustom)
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/pursuit_location_logged_01.wav");

                // Examples: "northbound on Vinewood Boulevard"; a street alone gives "Vinewood
                // Boulevard".
                string note = BuildLocationNote(dir, street);

                // Lost visual continues the chain: the location audio is queued first, then the
                // question for a vehicle description, which ApplyPendingFollowup then recognises
                // as pursuit_vehicle_description.
                if (lostVisual)
                {
                    Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Last known location logged: ~y~" + note + "~s~");
                    ArmPending("vehicle_description", 18);
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/ask_vehicle_description_01.wav");
                }
                else
                {
                    // A plain update arms nothing, so any question already pending keeps its
                    // expiry.
                    Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Pursuit location update: ~y~" + note + "~s~");
                }

                // Direction and street are logged as raw tokens, empty when not found.
                Logger.Log("Pursuit location splice handled. lostVisual=" + lostVisual + " direction=" + dir + " street=" + streetKey + " heard='" + Shorten(heard, 120) + "'");
                return true;
            }
            catch (Exception ex)
            {
                // Logs the whole exception, stack trace included, while the other handlers log
                // only ex.Message.
                Logger.Log("PursuitLocationAudio.HandleLocationUpdate failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Answer to the lost-visual question when the officer cannot give a location: acknowledges
        /// it and moves the chain on to the vehicle description question.
        /// </summary>
        public static bool HandleLostVisualLocationUnknown(DispatchCommand cmd)
        {
            try
            {
                // Clears the location question first; the ArmPending below then replaces it with
                // the description question, so only one question is ever open.
                ClearPending();
                DispatchRadioUi.StartPursuitStatus();
                Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Lost visual logged.~n~~y~Last known location unknown.~s~");
                // Falls back to the plain copy clip if the specific clip did not play.
                if (!ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/lost_visual_continue_searching_01.wav"))
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/copy.wav");
                ArmPending("vehicle_description", 18);
                ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/ask_vehicle_description_01.wav");
                Logger.Log("Lost visual chain: officer could not provide location; asking vehicle description.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandleLostVisualLocationUnknown failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Last step of the lost-visual chain: shows and logs what the officer said as the vehicle
        /// description. Only HeardText is used, since Notes may by now hold the explanation written
        /// by ApplyPendingFollowup.
        /// </summary>
        public static bool HandleVehicleDescription(DispatchCommand cmd)
        {
            try
            {
                // Clearing first ends the chain, so later traffic is no longer read as a
                // description.
                ClearPending();
                string text = (cmd != null ? (cmd.HeardText ?? "") : "");
                Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Vehicle description received.~n~~y~" + Shorten(text, 90) + "~s~");
                if (!ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/pursuit_vehicle_description_received_01.wav"))
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/copy_that.wav");
                Logger.Log("Pursuit vehicle description logged: " + Shorten(text, 160));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("PursuitLocationAudio.HandleVehicleDescription failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Closes the lost-visual chain when the officer had no description; no further question is
        /// armed.
        /// </summary>
        public static bool HandleVehicleDescriptionUnknown(DispatchCommand cmd)
        {
            try
            {
                ClearPending();
                Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~No vehicle description provided.~n~Lost-visual chain closed.");
                // Falls back to the plain copy clip if the specific clip did not play.
                if (!ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/no_vehicle_description_provided_01.wav"))
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/copy.wav");
                Logger.Log("Lost visual chain closed: no vehicle description provided.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandleVehicleDescriptionUnknown failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Visual reacquired ends any open lost-visual question, so a later answer is not misread
        /// as a location or a description.
        /// </summary>
        public static bool HandleVisualReacquired(DispatchCommand cmd)
        {
            try
            {
                ClearPending();
                DispatchRadioUi.StartPursuitStatus();
                Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Visual reacquired.");
                // Two variant clips; the second plays only when the first did not.
                if (!ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/visual_reacquired_01.wav"))
                    ScannerAudio.PlayCustomAudio("file:AIDispatch/PursuitLocation/visual_reacquired_02.wav");
                Logger.Log("Pursuit visual reacquired update handled.");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("HandleVisualReacquired failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Acknowledges a suspect behaviour update. updateIntent is trimmed and lowercased so the
        /// exact-match tables below accept input such as " Pursuit_Update_Ramming ".
        /// </summary>
        public static bool HandleSuspectUpdate(DispatchCommand cmd, string updateIntent)
        {
            try
            {
                // Blank intents become "pursuit_update", which matches no table entry and so gets
                // the copy_that clip and the "suspect update" label.
                if (string.IsNullOrWhiteSpace(updateIntent)) updateIntent = "pursuit_update";
                updateIntent = updateIntent.Trim().ToLowerInvariant();

                DispatchRadioUi.StartPursuitStatus();

                string audio = GetSuspectUpdateAudio(updateIntent);
                // Only ramming, vehicle-as-weapon and pedestrian-struck switch PIT authorization
                // on; this method never switches it off.
                bool pitAuthorized = IsHighRiskPitUpdate(updateIntent);

                if (pitAuthorized)
                    DispatchRadioUi.SetPitAuthorized(true);

                // Same default that GetSuspectUpdateAudio returns for unlisted intents.
                if (string.IsNullOrWhiteSpace(audio))
                    audio = "file:AIDispatch/copy_that.wav";

                ScannerAudio.PlayCustomAudio(audio);

                string label = GetSuspectUpdateLabel(updateIntent);
                // The PIT line is appended to the notification only for the three high-risk
                // intents.
                Rage.Game.DisplayNotification("~b~AI Dispatch~s~~n~Pursuit update logged: ~y~" + label + "~s~" + (pitAuthorized ? "~n~~g~PIT authorized when safe.~s~" : ""));
                Logger.Log("Pursuit suspect update handled intent=" + updateIntent + " pitAuthorized=" + pitAuthorized + " heard='" + Shorten(cmd != null ? (cmd.HeardText ?? "") : "", 140) + "'");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log("PursuitLocationAudio.HandleSuspectUpdate failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps an intent to one clip or a "+"-joined sequence. The three high-risk intents add a
        /// second clip, a spikes-or-air question or a medical advisory; unlisted intents get
        /// copy_that. The intent strings here, in IsHighRiskPitUpdate and in GetSuspectUpdateLabel
        /// have to stay in step.
        /// </summary>
        private static string GetSuspectUpdateAudio(string intent)
        {
            if (intent == "pursuit_update_high_speed") return "file:AIDispatch/PursuitLocation/update_high_speed_01.wav";
            if (intent == "pursuit_update_1050_vehicle") return "file:AIDispatch/PursuitLocation/update_1050_vehicle_01.wav";
            if (intent == "pursuit_update_fixed_object") return "file:AIDispatch/PursuitLocation/update_fixed_object_01.wav";
            if (intent == "pursuit_update_crashed") return "file:AIDispatch/PursuitLocation/update_crashed_01.wav";
            if (intent == "pursuit_update_disabled") return "file:AIDispatch/PursuitLocation/update_disabled_01.wav";
            if (intent == "pursuit_update_bailing") return "file:AIDispatch/PursuitLocation/update_bailing_01.wav";
            if (intent == "pursuit_update_on_foot") return "file:AIDispatch/PursuitLocation/update_on_foot_01.wav";
            if (intent == "pursuit_update_reentered_vehicle") return "file:AIDispatch/PursuitLocation/update_reentered_vehicle_01.wav";
            if (intent == "pursuit_update_wrong_way") return "file:AIDispatch/PursuitLocation/update_wrong_way_01.wav";
            if (intent == "pursuit_update_sidewalk") return "file:AIDispatch/PursuitLocation/update_sidewalk_01.wav";
            if (intent == "pursuit_update_ramming") return "file:AIDispatch/PursuitLocation/update_ramming_01.wav+file:AIDispatch/PursuitLocation/ask_spikes_or_air_01.wav";
            if (intent == "pursuit_update_vehicle_weapon") return "file:AIDispatch/PursuitLocation/update_vehicle_weapon_01.wav+file:AIDispatch/PursuitLocation/ask_spikes_or_air_01.wav";
            if (intent == "pursuit_update_pedestrian_struck") return "file:AIDispatch/PursuitLocation/update_pedestrian_struck_01.wav+file:AIDispatch/PursuitLocation/advise_medical_if_needed_01.wav";
            return "file:AIDispatch/copy_that.wav";
        }

        /// <summary>
        /// Compared against the already trimmed and lowercased intent, so the strings must match
        /// exactly.
        /// </summary>
        private static bool IsHighRiskPitUpdate(string intent)
        {
            return intent == "pursuit_update_ramming" ||
                   intent == "pursuit_update_vehicle_weapon" ||
                   intent == "pursuit_update_pedestrian_struck";
        }

        /// <summary>
        /// Notification text per intent, "suspect update" for anything unlisted.
        /// </summary>
        private static string GetSuspectUpdateLabel(string intent)
        {
            if (intent == "pursuit_update_high_speed") return "high speed";
            if (intent == "pursuit_update_1050_vehicle") return "10-50 with another vehicle";
            if (intent == "pursuit_update_fixed_object") return "fixed-object collision";
            if (intent == "pursuit_update_crashed") return "suspect crashed";
            if (intent == "pursuit_update_disabled") return "vehicle disabled";
            if (intent == "pursuit_update_bailing") return "suspect bailing";
            if (intent == "pursuit_update_on_foot") return "suspect on foot";
            if (intent == "pursuit_update_reentered_vehicle") return "suspect re-entered vehicle";
            if (intent == "pursuit_update_wrong_way") return "wrong-way driving";
            if (intent == "pursuit_update_sidewalk") return "sidewalk driving";
            if (intent == "pursuit_update_ramming") return "ramming vehicles";
            if (intent == "pursuit_update_vehicle_weapon") return "vehicle used as weapon";
            if (intent == "pursuit_update_pedestrian_struck") return "pedestrian struck";
            return "suspect update";
        }

        /// <summary>
        /// Builds the "+"-joined clip list: an opening clip chosen by lostVisual, then optional
        /// direction_&lt;direction&gt;.wav and street_&lt;streetKey&gt;.wav. Both values go
        /// verbatim into file names, so they must be tokens produced by ExtractDirection and
        /// ExtractStreetKey.
        /// </summary>
        private static string BuildAudioSequence(bool lostVisual, string direction, string streetKey)
        {
            string seq = lostVisual
                ? "file:AIDispatch/PursuitLocation/copy_last_seen.wav"
                : "file:AIDispatch/PursuitLocation/copy_suspect_heading.wav";

            if (!string.IsNullOrWhiteSpace(direction))
                seq += "+file:AIDispatch/PursuitLocation/direction_" + direction + ".wav";

            if (!string.IsNullOrWhiteSpace(streetKey))
                seq += "+file:AIDispatch/PursuitLocation/street_" + streetKey + ".wav";

            return seq;
        }

        /// <summary>
        /// Returns the active alias list, reading the runtime file again at most every 30 seconds
        /// so edits to it take effect while the game runs.
        /// </summary>
        private static StreetName[] GetStreets()
        {
            try
            {
                // Even the fallback table is cached with a timestamp, so a missing file is retried
                // every 30 seconds rather than on each lookup.
                if (_runtimeStreets != null)
                {
                    if ((DateTime.UtcNow - _runtimeStreetsLoadedAtUtc).TotalSeconds < 30)
                        return _runtimeStreets;
                }

                // null means no file and an empty list means no valid lines; both fall through to
                // the built-in table.
                List<StreetName> loaded = LoadRuntimeStreetNames();
                if (loaded != null && loaded.Count > 0)
                {
                    // The list becomes the cache and the stamp starts a new 30-second window.
                    _runtimeStreets = loaded.ToArray();
                    _runtimeStreetsLoadedAtUtc = DateTime.UtcNow;
                    return _runtimeStreets;
                }
            }
            catch (Exception ex)
            {
                // Read or parse errors are logged and also end in the fallback.
                Logger.Log("Runtime road alias load failed: " + ex.Message);
            }

            // Fallback only if the runtime file is missing/un-parsable.
            _runtimeStreets = Streets;
            _runtimeStreetsLoadedAtUtc = DateTime.UtcNow;
            return _runtimeStreets;
        }

        /// <summary>
        /// Parses the runtime alias file. Each non-blank line not starting with "#" needs at least
        /// three '|'-separated fields: key, display name and a ';'-separated alias list; further
        /// fields are ignored. Example: "vinewood_boulevard|Vinewood Boulevard|vinewood blvd;
        /// vinewood" gives one entry with two aliases.
        /// </summary>
        private static List<StreetName> LoadRuntimeStreetNames()
        {
            string path = FindRuntimeRoadNamesFile();
            // Returns null, not an empty list, when no file was found.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            List<StreetName> items = new List<StreetName>();
            // I/O errors propagate to GetStreets, which logs them and uses the fallback table.
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) continue;
                // Trimmed before the "#" test, so indented comment lines are skipped too.
                line = line.Trim();
                if (line.StartsWith("#")) continue;

                string[] parts = line.Split(new char[] { '|' });
                // Lines with fewer than two '|' separators are ignored without a log entry.
                if (parts.Length < 3) continue;

                string key = parts[0].Trim();
                string display = parts[1].Trim();
                string[] aliases = SplitAliases(parts[2]);

                // A line is dropped if its key or display name is blank or no alias survives
                // SplitAliases.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(display) || aliases.Length == 0)
                    continue;

                items.Add(new StreetName(key, display, aliases));
            }

            // Logs only when something loaded; an empty result is returned silently and GetStreets
            // falls back.
            if (items.Count > 0)
                Logger.Log("Loaded pursuit road aliases from " + path + " count=" + items.Count);
            return items;
        }

        /// <summary>
        /// The first existing candidate wins, so a copy in plugins/LSPDFR takes precedence over one
        /// in the working directory. Both paths are relative and resolve against the process's
        /// current directory.
        /// </summary>
        private static string FindRuntimeRoadNamesFile()
        {
            string[] candidates = new string[]
            {
                Path.Combine("plugins", "LSPDFR", "AIDispatch_PursuitRoadNames.txt"),
                "AIDispatch_PursuitRoadNames.txt"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                    return candidates[i];
            }

            // An empty string means no file; LoadRuntimeStreetNames treats it like a missing file.
            return "";
        }

        /// <summary>
        /// Splits on ';', trims each piece and drops blanks, so " a ; ;b " gives ["a", "b"].
        /// Aliases stay as written; NormalizeSpeech is applied when matching.
        /// </summary>
        private static string[] SplitAliases(string aliasText)
        {
            if (string.IsNullOrWhiteSpace(aliasText)) return new string[0];
            string[] pieces = aliasText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> clean = new List<string>();
            for (int i = 0; i < pieces.Length; i++)
            {
                string a = pieces[i] == null ? "" : pieces[i].Trim();
                if (!string.IsNullOrWhiteSpace(a))
                    clean.Add(a);
            }
            return clean.ToArray();
        }
        /// <summary>
        /// Returns one of eight direction tokens, or "" when none is found. The text is normalized
        /// first, so "North-East" becomes "north east"; phrases are then plain substring matches,
        /// not whole words.
        /// </summary>
        private static string ExtractDirection(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string t = NormalizeSpeech(text);
            // Check diagonal directions before cardinals.
            if (ContainsAny(t,
                "north east bound", "northeast bound", "northeastbound",
                "north east", "heading northeast", "heading north east",
                "going northeast", "going north east"))
                return "northeastbound";

            if (ContainsAny(t,
                "north west bound", "northwest bound", "northwestbound",
                "north west", "heading northwest", "heading north west",
                "going northwest", "going north west"))
                return "northwestbound";

            if (ContainsAny(t,
                "south east bound", "southeast bound", "southeastbound",
                "south east", "heading southeast", "heading south east",
                "going southeast", "going south east"))
                return "southeastbound";

            if (ContainsAny(t,
                "south west bound", "southwest bound", "southwestbound",
                "south west", "heading southwest", "heading south west",
                "going southwest", "going south west"))
                return "southwestbound";

            // The diagonal blocks above must come first: "heading north east" also contains
            // "heading north", and "north east bound" contains "east bound". Cardinals follow in
            // fixed order, so "going south then west on" returns southbound.
            if (ContainsAny(t, "northbound", "north bound", "north bound", "heading north", "going north", "north on"))
                return "northbound";
            if (ContainsAny(t, "southbound", "south bound", "south bound", "heading south", "going south", "south on"))
                return "southbound";
            if (ContainsAny(t, "eastbound", "east bound", "east bound", "heading east", "going east", "east on"))
                return "eastbound";
            if (ContainsAny(t, "westbound", "west bound", "west bound", "heading west", "going west", "west on"))
                return "westbound";
            return "";
        }

        /// <summary>
        /// Returns the key of the street whose matching alias is longest, or "" if none matches.
        /// Example: in "south on south rockford drive" both "rockford drive" and "south rockford
        /// drive" match, and the 20-character alias wins, giving south_rockford_drive.
        /// </summary>
        private static string ExtractStreetKey(string text)
        {
            // Blank text returns before the alias list is loaded.
            if (string.IsNullOrWhiteSpace(text)) return "";
            string t = NormalizeSpeech(text);

            // Return the LONGEST alias that appears in the normalized text,
            // so a longer street name wins over a shorter one it contains.
            string best = "";
            int bestLength = 0;
            // One GetStreets call per search, so the whole scan uses a single list even if the
            // cache is refreshed meanwhile.
            StreetName[] streetNames = GetStreets();
            for (int i = 0; i < streetNames.Length; i++)
            {
                StreetName s = streetNames[i];
                // Null entries and null alias arrays are skipped.
                if (s == null || s.Aliases == null) continue;
                for (int a = 0; a < s.Aliases.Length; a++)
                {
                    // Aliases are normalized the same way as the text, so punctuation in a runtime
                    // alias such as "o'neil way" is ignored too.
                    string alias = NormalizeSpeech(s.Aliases[a]);
                    if (string.IsNullOrWhiteSpace(alias)) continue;
                    // Skipping aliases no longer than the current best keeps the earlier entry on
                    // ties and avoids needless phrase searches.
                    if (alias.Length <= bestLength) continue;

                    // Whole-phrase matching keeps short aliases from firing inside longer words,
                    // for example "york" inside "yorkshire".
                    if (ContainsWholePhrase(t, alias))
                    {
                        best = s.Key;
                        bestLength = alias.Length;
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Looks up the display name for a key, case-insensitively, in the current list; returns ""
        /// for a blank or unknown key.
        /// </summary>
        private static string StreetDisplay(string streetKey)
        {
            if (string.IsNullOrWhiteSpace(streetKey)) return "";
            StreetName[] streetNames = GetStreets();
            for (int i = 0; i < streetNames.Length; i++)
            {
                StreetName s = streetNames[i];
                if (s != null && string.Equals(s.Key, streetKey, StringComparison.OrdinalIgnoreCase))
                    return s.Display;
            }
            return "";
        }

        /// <summary>
        /// Decides whether an answer names a location at all: a direction, a known street, a road
        /// word, "towards", or the whole words "on", "near" or "at".
        /// </summary>
        private static bool HasLocationInText(string text)
        {
            if (!string.IsNullOrWhiteSpace(ExtractDirection(text))) return true;
            if (!string.IsNullOrWhiteSpace(ExtractStreetKey(text))) return true;
            string words = NormalizeSpeech(text);
            // Road words and "toward" are substring tests on the given text, while "on", "near"
            // and "at" use the normalized words so they do not fire inside "london" or "that".
            return ContainsAny(text,
                "street", "avenue", "boulevard", "drive", "road", "freeway", "highway", "towards", "toward"
            ) || ContainsWholePhrase(words, "on") || ContainsWholePhrase(words, "near") || ContainsWholePhrase(words, "at");
        }

        /// <summary>
        /// Builds the notification phrase: direction and street joined by " on ", either one alone,
        /// or "location update" when both are empty. Direction tokens other than the eight known
        /// ones are dropped by DirectionDisplay.
        /// </summary>
        private static string BuildLocationNote(string direction, string streetDisplay)
        {
            string dir = DirectionDisplay(direction);
            string note = "";
            if (!string.IsNullOrWhiteSpace(dir)) note += dir;
            if (!string.IsNullOrWhiteSpace(streetDisplay))
            {
                // Example: "northbound" and "Vinewood Boulevard" give "northbound on Vinewood
                // Boulevard".
                if (note.Length > 0) note += " on ";
                note += streetDisplay;
            }
            if (string.IsNullOrWhiteSpace(note)) note = "location update";
            return note;
        }

        /// <summary>
        /// Whitelist of the eight tokens ExtractDirection returns; anything else, including "",
        /// yields "".
        /// </summary>
        private static string DirectionDisplay(string direction)
        {
            if (direction == "northbound") return "northbound";
            if (direction == "southbound") return "southbound";
            if (direction == "eastbound") return "eastbound";
            if (direction == "westbound") return "westbound";
            if (direction == "northeastbound") return "northeastbound";
            if (direction == "northwestbound") return "northwestbound";
            if (direction == "southeastbound") return "southeastbound";
            if (direction == "southwestbound") return "southwestbound";
            return "";
        }

        /// <summary>
        /// Public wrappers passing straight through to the private parsers, so other classes share
        /// the same normalization and alias cache.
        /// </summary>
        public static string ExtractDirectionForText(string text)
        {
            return ExtractDirection(text);
        }

        public static string ExtractStreetKeyForText(string text)
        {
            return ExtractStreetKey(text);
        }

        public static string StreetDisplayForKey(string streetKey)
        {
            return StreetDisplay(streetKey);
        }

        public static string BuildLocationNoteForText(string direction, string streetDisplay)
        {
            return BuildLocationNote(direction, streetDisplay);
        }

        /// <summary>
        /// Arms the single pending follow-up, replacing any earlier one. The lifetime is at least 5
        /// seconds: ArmPending(x, 2) expires after 5 seconds, though the log line shows the
        /// requested 2.
        /// </summary>
        private static void ArmPending(string pending, int seconds)
        {
            _pendingFollowup = pending;
            // The expiry is an absolute UTC time, compared against DateTime.UtcNow in
            // ApplyPendingFollowup.
            _pendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(5, seconds));
            Logger.Log("Pursuit follow-up armed: " + pending + " seconds=" + seconds);
        }

        /// <summary>
        /// The empty name alone makes ApplyPendingFollowup return early; MinValue also marks the
        /// expiry as past.
        /// </summary>
        private static void ClearPending()
        {
            _pendingFollowup = "";
            _pendingUntilUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Phrases meaning "location unknown", matched as substrings of the already-lowercased
        /// text; spellings with and without apostrophes are listed because the text is not
        /// normalized here.
        /// </summary>
        private static bool IsUnknownLocationAnswer(string text)
        {
            return ContainsAny(text,
                "don't know", "dont know", "do not know", "unknown", "not sure", "no idea",
                "can't tell", "cant tell", "no location", "no street", "negative location", "negative on location",
                "not familiar", "lost the street");
        }

        /// <summary>
        /// Same approach for "no description"; the general uncertainty phrases are shared with
        /// IsUnknownLocationAnswer.
        /// </summary>
        private static bool IsNoDescriptionAnswer(string text)
        {
            return ContainsAny(text,
                "don't know", "dont know", "do not know", "unknown", "not sure", "no idea",
                "can't tell", "cant tell", "no description", "negative description", "negative on description",
                "nothing further", "no vehicle description");
        }

        /// <summary>
        /// True when the text looks like a status change or a service request rather than a
        /// description, or the command already carries a request_ intent.
        /// </summary>
        private static bool IsPureStatusOrServiceRequest(string text, string intent)
        {
            string words = NormalizeSpeech(text);
            // Multi-word phrases such as "10-8" are substring tests on the raw text; "ems" and
            // "tow" must be whole words, so "items" or "towards" do not count.
            if (ContainsAny(text,
                "code 4", "code four", "10-8", "ten eight", "available", "backup", "ambulance", "fire", "coroner", "plate check", "ped check") ||
                ContainsWholePhrase(words, "ems") || ContainsWholePhrase(words, "tow"))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(intent) && intent.StartsWith("request_")) return true;
            return false;
        }

        /// <summary>
        /// Joins classification sources with "+": "a" and "b" give "a+b", while a blank source
        /// gives just "b".
        /// </summary>
        private static string AppendSource(string source, string add)
        {
            if (string.IsNullOrWhiteSpace(source)) return add;
            return source + "+" + add;
        }

        /// <summary>
        /// Lowercases, turns each character outside a-z and 0-9 into a space, collapses runs of
        /// spaces and trims. Example: "Adam's Apple Blvd." becomes "adam s apple blvd"; accented
        /// letters become spaces too.
        /// </summary>
        private static string NormalizeSpeech(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string s = text.ToLowerInvariant();

            char[] chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                    continue;
                chars[i] = ' ';
            }

            s = new string(chars);
            // A single Replace pass halves a run rather than collapsing it: four spaces become
            // two, and the second pass leaves one.
            while (s.IndexOf("  ", StringComparison.Ordinal) >= 0)
                s = s.Replace("  ", " ");
            return s.Trim();
        }

        /// <summary>
        /// Matches a phrase only at word boundaries by padding both strings with spaces. Both
        /// inputs should already be normalized, because only single spaces act as separators.
        /// </summary>
        private static bool ContainsWholePhrase(string normalizedText, string normalizedPhrase)
        {
            if (string.IsNullOrWhiteSpace(normalizedText) || string.IsNullOrWhiteSpace(normalizedPhrase))
                return false;

            string padded = " " + normalizedText + " ";
            string phrase = " " + normalizedPhrase.Trim() + " ";
            // The padding lets a phrase match at the start or end too: "on" matches in "on
            // vinewood" and in "head on".
            return padded.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Case-insensitive substring test that returns on the first needle found; blank needles
        /// are skipped and a blank text matches nothing.
        /// </summary>
        private static bool ContainsAny(string text, params string[] needles)
        {
            if (string.IsNullOrWhiteSpace(text) || needles == null) return false;
            for (int i = 0; i < needles.Length; i++)
            {
                string n = needles[i];
                if (!string.IsNullOrWhiteSpace(n) && text.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Trims text for display: text up to max characters is kept, longer text becomes its first
        /// max-3 characters plus "...", so Shorten(s, 120) is at most 120 long.
        /// </summary>
        private static string Shorten(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            if (text.Length <= max) return text;
            // Math.Max keeps the substring length from going negative; for max below 3 the result
            // is "..." alone.
            return text.Substring(0, Math.Max(0, max - 3)) + "...";
        }
    }
}
