using System.Collections.Generic;
using UnityEngine;

namespace UmamusumeSemiBots
{
    // Umamusume Growth Rates

    public static class UmaGrowthRateData 
    {

        // Table of Each Sub Uma outfit

        public static readonly Dictionary<string, UmaGrowthRates> UmaGrowthRateTable = new Dictionary<string, UmaGrowthRates>
        {

            {"SpecialWeek",        new UmaGrowthRates(0, 20, 0, 0, 10)},
            {"SpecialWeekOutfit1", new UmaGrowthRates(0, 10, 10, 10, 0)},
            {"SpecialWeekOutfit2", new UmaGrowthRates(10, 10, 0, 0, 10)},

            {"SilenceSuzuka",        new UmaGrowthRates(20, 0, 0, 10, 0)},
            {"SilenceSuzukaOutfit1", new UmaGrowthRates(15, 15, 0, 0, 0)},

            {"TokaiTeio",        new UmaGrowthRates(20, 10, 0, 0, 0)},
            {"TokaiTeioOutfit1", new UmaGrowthRates(10, 10, 0, 10, 0)},
            {"TokaiTeioOutfit2", new UmaGrowthRates(10, 10, 0, 0, 10)},

            {"Maruzensky",        new UmaGrowthRates(10, 0, 0, 0, 20)},
            {"MaruzenskyOutfit1", new UmaGrowthRates(15, 0, 0, 0, 15)},
            {"MaruzenskyOutfit2", new UmaGrowthRates(15, 0, 15, 0, 0)},

            {"FujiKiseki",        new UmaGrowthRates(0, 0, 20, 0, 10)},
            {"FujiKisekiOutfit1", new UmaGrowthRates(8, 0, 14, 0, 8)},
            {"FujiKisekiOutfit2", new UmaGrowthRates(0, 10, 0, 13, 7)},

            {"OguriCap",        new UmaGrowthRates(20, 0, 10, 0, 0)},
            {"OguriCapOutfit1", new UmaGrowthRates(15, 15, 0, 0, 0)},
            {"OguriCapOutfit2", new UmaGrowthRates(8, 0, 8, 14, 0)},

            {"GoldShip",        new UmaGrowthRates(0, 20, 10, 0, 0)},
            {"GoldShipOutfit1", new UmaGrowthRates(0, 0, 20, 0, 10)},
            {"GoldShipOutfit2", new UmaGrowthRates(8, 14, 8, 0, 0)},

            {"Vodka",        new UmaGrowthRates(10, 0, 20, 0, 0)},
            {"VodkaOutfit1", new UmaGrowthRates(20, 0, 0, 10, 0)},

            {"DaiwaScarlet",        new UmaGrowthRates(10, 0, 0, 20, 0)},
            {"DaiwaScarletOutfit1", new UmaGrowthRates(20, 0, 0, 0, 10)},
            {"DaiwaScarletOutfit2", new UmaGrowthRates(0, 5, 10, 0, 15)},

            {"TaikiShuttle",        new UmaGrowthRates(20, 0, 0, 0, 10)},
            {"TaikiShuttleOutfit1", new UmaGrowthRates(0, 0, 30, 0, 0)},
            {"TaikiShuttleOutfit2", new UmaGrowthRates(0, 0, 10, 20, 0)},

            {"GrassWonder",        new UmaGrowthRates(20, 0, 10, 0, 0)},
            {"GrassWonderOutfit1", new UmaGrowthRates(0, 15, 0, 0, 15)},
            {"GrassWonderOutfit2", new UmaGrowthRates(0, 0, 0, 20, 10)},

            {"HishiAmazon",        new UmaGrowthRates(0, 0, 20, 10, 0)},
            {"HishiAmazonOutfit1", new UmaGrowthRates(10, 0, 10, 0, 10)},

            {"MejiroMcqueen",        new UmaGrowthRates(0, 20, 0, 0, 10)},
            {"MejiroMcqueenOutfit1", new UmaGrowthRates(0, 10, 10, 0, 10)},
            {"MejiroMcqueenOutfit2", new UmaGrowthRates(8, 8, 0, 0, 14)},

            {"ElCondorPasa",        new UmaGrowthRates(20, 0, 0, 0, 10)},
            {"ElCondorPasaOutfit1", new UmaGrowthRates(15, 0, 0, 15, 0)},

            {"TmOperaO",        new UmaGrowthRates(0, 20, 0, 0, 10)},
            {"TmOperaOOutfit1", new UmaGrowthRates(14, 8, 0, 0, 8)},

            {"NaritaBrian",        new UmaGrowthRates(10, 20, 0, 0, 0)},
            {"NaritaBrianOutfit1", new UmaGrowthRates(10, 10, 0, 10, 0)},

            {"SymboliRudolf",        new UmaGrowthRates(0, 20, 0, 10, 0)},
            {"SymboliRudolfOutfit1", new UmaGrowthRates(8, 14, 0, 0, 8)},
            {"SymboliRudolfOutfit2", new UmaGrowthRates(0, 10, 0, 10, 10)},

            {"AirGroove",        new UmaGrowthRates(10, 0, 20, 0, 0)},
            {"AirGrooveOutfit1", new UmaGrowthRates(10, 0, 10, 10, 0)},
            {"AirGrooveOutfit2", new UmaGrowthRates(8, 0, 0, 8, 14)},

            {"AgnesDigital",        new UmaGrowthRates(8, 8, 7, 0, 7)},
            {"AgnesDigitalOutfit1", new UmaGrowthRates(7, 7, 8, 8, 0)},

            {"SeiunSky",        new UmaGrowthRates(0, 10, 0, 0, 20)},
            {"SeiunSkyOutfit1", new UmaGrowthRates(8, 0, 8, 14, 0)},
            {"SeiunSkyOutfit2", new UmaGrowthRates(0, 0, 5, 10, 15)},

            {"TamamoCross",        new UmaGrowthRates(0, 20, 10, 0, 0)},
            {"TamamoCrossOutfit1", new UmaGrowthRates(14, 8, 0, 8, 0)},

            {"FineMotion",        new UmaGrowthRates(0, 0, 15, 0, 15)},
            {"FineMotionOutfit1", new UmaGrowthRates(0, 0, 0, 10, 20)},
            {"FineMotionOutfit2", new UmaGrowthRates(0, 0, 10, 10, 10)},

            {"BiwaHayahide",        new UmaGrowthRates(0, 0, 0, 10, 20)},
            {"BiwaHayahideOutfit1", new UmaGrowthRates(0, 12, 12, 0, 6)},
            {"BiwaHayahideOutfit2", new UmaGrowthRates(0, 10, 10, 10, 0)},

            {"MayanoTopGun",        new UmaGrowthRates(0, 20, 0, 10, 0)},
            {"MayanoTopGunOutfit1", new UmaGrowthRates(10, 10, 0, 0, 10)},
            {"MayanoTopGunOutfit2", new UmaGrowthRates(8, 15, 0, 0, 7)},

            {"ManhattanCafe",        new UmaGrowthRates(0, 30, 0, 0, 0)},
            {"ManhattanCafeOutfit1", new UmaGrowthRates(0, 20, 10, 0, 0)},
            {"ManhattanCafeOutfit2", new UmaGrowthRates(0, 5, 10, 5, 10)},

            {"MihonoBourbon",        new UmaGrowthRates(0, 20, 10, 0, 0)},
            {"MihonoBourbonOutfit1", new UmaGrowthRates(10, 10, 10, 0, 0)},

            {"MejiroRyan",        new UmaGrowthRates(0, 0, 20, 0, 10)},
            {"MejiroRyanOutfit1", new UmaGrowthRates(20, 0, 0, 0, 10)},

            {"HishiAkebono",        new UmaGrowthRates(0, 0, 20, 10, 0)},
            {"HishiAkebonoOutfit1", new UmaGrowthRates(0, 0, 30, 0, 0)},

            {"YukinoBijin",        new UmaGrowthRates(10, 0, 0, 20, 0)},
            {"YukinoBijinOutfit1", new UmaGrowthRates(8, 0, 8, 14, 0)},
            {"YukinoBijinOutfit2", new UmaGrowthRates(15, 0, 5, 10, 0)},

            {"RiceShower",        new UmaGrowthRates(0, 10, 0, 20, 0)},
            {"RiceShowerOutfit1", new UmaGrowthRates(0, 15, 15, 0, 0)},
            {"RiceShowerOutfit2", new UmaGrowthRates(0, 20, 0, 10, 0)},

            {"InesFujin",        new UmaGrowthRates(15, 0, 0, 15, 0)},
            {"InesFujinOutfit1", new UmaGrowthRates(14, 0, 0, 8, 8)},
            {"InesFujinOutfit2", new UmaGrowthRates(12, 0, 10, 8, 0)},

            {"AgnesTachyon",        new UmaGrowthRates(20, 0, 0, 10, 0)},
            {"AgnesTachyonOutfit1", new UmaGrowthRates(8, 0, 8, 0, 14)},
            {"AgnesTachyonOutfit2", new UmaGrowthRates(14, 0, 8, 0, 8)},

            {"AdmireVega",        new UmaGrowthRates(10, 0, 20, 0, 0)},
            {"AdmireVegaOutfit1", new UmaGrowthRates(10, 0, 20, 0, 0)},

            {"InariOne",        new UmaGrowthRates(0, 10, 20 , 0, 0)},
            {"InariOneOutfit1", new UmaGrowthRates(14, 0, 8, 0, 8)},

            {"WinningTicket",        new UmaGrowthRates(0, 10, 20, 0, 0)},
            {"WinningTicketOutfit1", new UmaGrowthRates(8, 0, 14, 8, 0)},
            {"WinningTicketOutfit2", new UmaGrowthRates(10, 10, 10, 0, 0)},

            {"AirShakur",        new UmaGrowthRates(0, 0, 0, 0, 30)},
            {"AirShakurOutfit1", new UmaGrowthRates(0, 14, 8, 0, 8)},

            {"EishinFlash",        new UmaGrowthRates(0, 0, 10, 0, 20)},
            {"EishinFlashOutfit1", new UmaGrowthRates(0, 8, 8, 0, 14)},
            {"EishinFlashOutfit2", new UmaGrowthRates(0, 10, 0, 10, 10)},

            {"CurrenChan",        new UmaGrowthRates(10, 0, 20, 0, 0)},
            {"CurrenChanOutfit1", new UmaGrowthRates(10, 0, 10, 0, 10)},

            {"KawakamiPrincess",        new UmaGrowthRates(0, 0, 10, 20, 0)},
            {"KawakamiPrincessOutfit1", new UmaGrowthRates(0, 8, 8, 14, 0)},

            {"GoldCity",        new UmaGrowthRates(0, 0, 10, 20, 0)},
            {"GoldCityOutfit1", new UmaGrowthRates(8, 0, 8, 0, 14)},
            {"GoldCityOutfit2", new UmaGrowthRates(0, 10, 0, 15, 5)},

            {"SakuraBakushinO",        new UmaGrowthRates(20, 0, 0, 0, 10)},
            {"SakuraBakushinOOutfit1", new UmaGrowthRates(14, 0, 8, 0, 8)},
            {"SakuraBakushinOOutfit2", new UmaGrowthRates(10, 0, 15, 0, 5)},

            {"SeekingThePearl",        new UmaGrowthRates(10, 0, 0, 0, 20)},
            {"SeekingThePearlOutfit1", new UmaGrowthRates(10, 0, 13, 0, 7)},

            {"ShinkoWindy",        new UmaGrowthRates(10, 0, 10, 10, 0)},
            {"ShinkoWindyOutfit1", new UmaGrowthRates(8, 0, 8, 14, 0)},

            {"SweepTosho",        new UmaGrowthRates(10, 0, 20, 0, 0)},
            {"SweepToshoOutfit1", new UmaGrowthRates(10, 0, 10, 10, 0)},

            {"SuperCreek",        new UmaGrowthRates(0, 10, 0, 0, 20)},
            {"SuperCreekOutfit1", new UmaGrowthRates(14, 8, 0, 8, 0)},
            {"SuperCreekOutfit2", new UmaGrowthRates(10, 13, 0, 0, 7)},

            {"SmartFalcon",        new UmaGrowthRates(20, 0, 10, 0, 0)},
            {"SmartFalconOutfit1", new UmaGrowthRates(20, 0, 0, 10, 0)},
            {"SmartFalconOutfit2", new UmaGrowthRates(0, 10, 10, 10, 0)},

            {"ZennoRobRoy",        new UmaGrowthRates(0, 10, 0, 0, 20)},
            {"ZennoRobRoyOutfit1", new UmaGrowthRates(10, 0, 10, 0, 10)},

            {"TosenJordan",        new UmaGrowthRates(10, 0, 10, 10, 0)},
            {"TosenJordanOutfit1", new UmaGrowthRates(8, 8, 14, 0, 0)},
            {"TosenJordanOutfit2", new UmaGrowthRates(0, 10, 10, 10, 0)},

            {"NakayamaFesta",        new UmaGrowthRates(10, 10, 10, 0, 0)},
            {"NakayamaFestaOutfit1", new UmaGrowthRates(10, 0, 10, 10, 0)},

            {"NaritaTaishin",        new UmaGrowthRates(10, 0, 0, 20, 0)},
            {"NaritaTaishinOutfit1", new UmaGrowthRates(0, 8, 0, 8, 14)},
            {"NaritaTaishinOutfit2", new UmaGrowthRates(0, 0, 20, 0, 10)},

            {"NishinoFlower",        new UmaGrowthRates(15, 0, 15, 0, 0)},
            {"NishinoFlowerOutfit1", new UmaGrowthRates(10, 0, 0, 0, 20)},

            {"HaruUrara",        new UmaGrowthRates(0, 0, 10, 20, 0)},
            {"HaruUraraOutfit1", new UmaGrowthRates(0, 0, 20, 10, 0)},

            {"BambooMemory",        new UmaGrowthRates(10, 0, 10, 10, 0)},
            {"BambooMemoryOutfit1", new UmaGrowthRates(14, 0, 8, 8, 0)},

            {"BikoPegasus",        new UmaGrowthRates(10, 0, 10, 10, 0)},

            {"MarvelousSunday",        new UmaGrowthRates(0, 0, 15, 0, 15)},
            {"MarvelousSundayOutfit1", new UmaGrowthRates(0, 16, 7, 7, 0)},

            {"Matikanefukukitaru",        new UmaGrowthRates(0, 20, 10, 0, 0)},
            {"MatikanefukukitaruOutfit1", new UmaGrowthRates(0, 10, 0, 10, 10)},

            {"MrCB",        new UmaGrowthRates(10, 10, 0, 0, 10)},
            {"MrCBOutfit1", new UmaGrowthRates(20, 0, 10, 0, 0)},

            {"MeishoDoto",        new UmaGrowthRates(0, 20, 0, 10, 0)},
            {"MeishoDotoOutfit1", new UmaGrowthRates(0, 0, 15, 0, 15)},

            {"MejiroDober",        new UmaGrowthRates(10, 0, 0, 0, 20)},
            {"MejiroDoberOutfit1", new UmaGrowthRates(20, 0, 0, 0, 10)},

            {"NiceNature",        new UmaGrowthRates(0, 0, 20, 0, 10)},
            {"NiceNatureOutfit1", new UmaGrowthRates(0, 10, 10, 0, 10)},
            {"NiceNatureOutfit2", new UmaGrowthRates(14, 0, 8, 0, 8)},

            {"KingHalo",        new UmaGrowthRates(0, 0, 20, 10, 0)},
            {"KingHaloOutfit1", new UmaGrowthRates(10, 0, 10, 10, 0)},
            {"KingHaloOutfit2", new UmaGrowthRates(0, 0, 10, 10, 10)},

            {"Matikanetannhauser",        new UmaGrowthRates(0, 20, 0, 10, 0)},
            {"MatikanetannhauserOutfit1", new UmaGrowthRates(10, 0, 20, 0, 0)},

            {"IkunoDictus",        new UmaGrowthRates(0, 0, 0, 20, 10)},
            {"IkunoDictusOutfit1", new UmaGrowthRates(0, 10, 10, 10, 0)},

            {"MejiroPalmer",        new UmaGrowthRates(10, 10, 0, 10, 0)},
            {"MejiroPalmerOutfit1", new UmaGrowthRates(10, 20, 0, 0, 0)},

            {"DaitakuHelios",        new UmaGrowthRates(15, 0, 15, 0, 0)},
            {"DaitakuHeliosOutfit1", new UmaGrowthRates(8, 0, 14, 8, 0)},

            {"TwinTurbo", new UmaGrowthRates(30, 0, 0, 0, 0)},

            {"SatonoDiamond",        new UmaGrowthRates(0, 15, 0, 0, 15)},
            {"SatonoDiamondOutfit1", new UmaGrowthRates(15, 15, 0, 0, 0)},
            {"SatonoDiamondOutfit2", new UmaGrowthRates(8, 14, 0, 8, 0)},

            {"KitasanBlack",        new UmaGrowthRates(20, 10, 0, 0, 0)},
            {"KitasanBlackOutfit1", new UmaGrowthRates(10, 0, 10, 0, 10)},
            {"KitasanBlackOutfit2", new UmaGrowthRates(10, 0, 0, 20, 0)},

            {"SakuraChiyonoO",        new UmaGrowthRates(10, 0, 0, 10, 10)},
            {"SakuraChiyonoOOutfit1", new UmaGrowthRates(8, 0, 14, 0, 8)},

            {"SiriusSymboli",        new UmaGrowthRates(0, 0, 10, 0, 20)},
            {"SiriusSymboliOutfit1", new UmaGrowthRates(0, 0, 10, 20, 0)},

            {"MejiroArdan",        new UmaGrowthRates(10, 0, 0, 0,  20)},
            {"MejiroArdanOutfit1", new UmaGrowthRates(8, 8, 0, 0, 14)},

            {"YaenoMuteki",        new UmaGrowthRates(0, 0, 20, 10, 0)},
            {"YaenoMutekiOutfit1", new UmaGrowthRates(0, 6, 12, 12, 0)},

            {"TsurumaruTsuyoshi", new UmaGrowthRates(0, 0, 20, 10, 0)},

            {"MejiroBright",        new UmaGrowthRates(0, 14, 0, 8, 8)},
            {"MejiroBrightOutfit1", new UmaGrowthRates(0, 20, 0, 0, 10)},
            {"MejiroBrightOutfit2", new UmaGrowthRates(5, 10, 0, 5, 10)},

            {"SakuraLaurel",        new UmaGrowthRates(0, 20, 10, 0, 0)},
            {"SakuraLaurelOutfit1", new UmaGrowthRates(0, 10, 0, 20, 0)},

            {"NaritaTopRoad",        new UmaGrowthRates(20, 10, 0, 0, 0)},
            {"NaritaTopRoadOutfit1", new UmaGrowthRates(0, 10, 20, 0, 0)},
            {"NaritaTopRoadOutfit2", new UmaGrowthRates(0, 5, 10, 0, 15)},

            {"YamaninZephyr",        new UmaGrowthRates(10, 0, 0, 10, 10)},
            {"YamaninZephyrOutfit1", new UmaGrowthRates(0, 0, 15, 15, 0)},

            {"Furioso", new UmaGrowthRates(20, 0, 0, 10, 0 )},

            {"Transcend",        new UmaGrowthRates(10, 0, 10, 0, 10)},
            {"TranscendOutfit1", new UmaGrowthRates(0, 0, 15, 0, 15)},

            {"EspoirCity", new UmaGrowthRates(0, 0, 10, 20, 0)},

            {"NorthFlight",        new UmaGrowthRates(20, 0, 0, 0, 10)},
            {"NorthFlightOutfit1", new UmaGrowthRates(15, 0, 0, 0, 15)},

            {"SymboliKrisS",        new UmaGrowthRates(0, 15, 15, 0, 0)},
            {"SymboliKrisSOutfit1", new UmaGrowthRates(15, 0, 15, 0, 0)},

            {"TaninoGimlet",        new UmaGrowthRates(0, 0, 30, 0, 0)},
            {"TaninoGimletOutfit1", new UmaGrowthRates(10, 0, 10, 10, 0)},

            {"DaiichiRuby",        new UmaGrowthRates(0, 0, 20, 0, 10)},
            {"DaiichiRubyOutfit1", new UmaGrowthRates(6, 0, 12, 0, 12)},

            {"MejiroRamonu",        new UmaGrowthRates(15, 0, 0, 0, 15)},
            {"MejiroRamonuOutfit1", new UmaGrowthRates(0, 0, 15, 5, 10)},

            {"AstonMachan",        new UmaGrowthRates(20, 0, 0, 10, 0)},
            {"AstonMachanOutfit1", new UmaGrowthRates(10, 0, 10, 10, 0)},

            {"SatonoCrown",        new UmaGrowthRates(0, 0, 15, 15, 0)},
            {"SatonoCrownOutfit1", new UmaGrowthRates(0, 10, 6, 14, 0)},

            {"ChevalGrand",        new UmaGrowthRates(0, 10, 0, 10, 10)},
            {"ChevalGrandOutfit1", new UmaGrowthRates(0, 10, 0, 20, 0)},

            {"Verxina", new UmaGrowthRates(0, 0, 15, 15, 0)},

            {"Vivlos",        new UmaGrowthRates(10, 0, 10, 0, 10)},
            {"VivlosOutfit1", new UmaGrowthRates(10, 0, 0, 10, 10)},

            {"DantsuFlame", new UmaGrowthRates(0, 10, 0, 20, 0)},

            {"KSMiracle",        new UmaGrowthRates(15, 0, 0, 15, 0)},
            {"KSMiracleOutfit1", new UmaGrowthRates(15, 0, 15, 0, 0)},

            {"JunglePocket", new UmaGrowthRates(10, 10, 10, 0, 0)},
            {"JunglePocketOutfit1", new UmaGrowthRates(0, 7, 10, 13, 0)},

            {"Believe", new UmaGrowthRates(0, 0, 10, 10, 10)},

            {"NoReason", new UmaGrowthRates(0, 20, 0, 0, 10)},

            {"StillInLove", new UmaGrowthRates(0, 10, 10, 10, 0)},

            {"CopanoRickey",        new UmaGrowthRates(0, 0, 10, 0, 20)},
            {"CopanoRickeyOutfit1", new UmaGrowthRates(0, 10, 5, 10, 5)},

            {"HokkoTarumae",        new UmaGrowthRates(10, 10, 0, 0, 10)},
            {"HokkoTarumaeOutfit1", new UmaGrowthRates(15, 10, 0, 0, 5)},

            {"WonderAcute",        new UmaGrowthRates(0, 0, 0, 15, 15)},
            {"WonderAcuteOutfit1", new UmaGrowthRates(0, 10, 10, 10, 0)},

            {"SoundsOfEarth",        new UmaGrowthRates(0, 10, 10, 10, 0)},
            {"SoundsOfEarthOutfit1", new UmaGrowthRates(0, 14, 8, 8, 0)},

            {"RoyceAndRoyce", new UmaGrowthRates(0, 0, 10, 0, 20)},

            {"KatsuragiAce",        new UmaGrowthRates(10, 0, 10, 10, 0)},
            {"KatsuragiAceOutfit1", new UmaGrowthRates(5, 0, 10, 15, 0)},

            {"NeoUniverse",        new UmaGrowthRates(0, 0, 0, 0, 30)},
            {"NeoUniverseOutfit1", new UmaGrowthRates(0, 0, 7, 10, 13)},

            {"HishiMiracle",        new UmaGrowthRates(7, 8, 7, 8, 0)},
            {"HishiMiracleOutfit1", new UmaGrowthRates(0, 14, 8, 8, 0)},

            {"TapDanceCity",        new UmaGrowthRates(10, 0, 10, 10, 0)},
            {"TapDanceCityOutfit1", new UmaGrowthRates(10, 0, 0, 20, 0)},

            {"Duramente",        new UmaGrowthRates(20, 0, 10, 0, 0)},
            {"DuramenteOutfit1", new UmaGrowthRates(8, 0, 0, 8, 14)},

            {"RheinKraft",        new UmaGrowthRates(0, 0, 15, 15, 0)},
            {"RheinKraftOutfit1", new UmaGrowthRates(5, 0, 15, 0, 10)},

            {"Cesario",        new UmaGrowthRates(10, 0, 10, 0, 10)},
            {"CesarioOutfit1", new UmaGrowthRates(0, 0, 10, 20, 0)},

            {"AirMessiah", new UmaGrowthRates(0, 0, 15, 0, 15)},

            {"FusaichiPandora",        new UmaGrowthRates(0, 10, 0, 10, 10)},
            {"FusaichiPandoraOutfit1", new UmaGrowthRates(0, 0, 14, 8, 8)},

            {"BuenaVista", new UmaGrowthRates(10, 0, 10, 0, 10)},

            {"Orfevre", new UmaGrowthRates(10, 10, 10, 0, 0)},

            {"Gentildonna",        new UmaGrowthRates(10, 10, 10, 0, 0)},
            {"GentildonnaOutfit1", new UmaGrowthRates(0, 0, 10, 10, 10)},

            {"WinVariation", new UmaGrowthRates(10, 0, 10, 10, 0)},

            {"DreamJourney",        new UmaGrowthRates(0, 10, 10, 0, 10)},
            {"DreamJourneyOutfit1", new UmaGrowthRates(20, 10, 0, 0, 0)},

            {"CalstoneLightO", new UmaGrowthRates(15, 0, 15, 0, 0)},

            {"Durandal", new UmaGrowthRates(20, 0, 10, 0, 0)},

            {"BubbleGumFellow",        new UmaGrowthRates(20, 0, 0, 10, 0)},
            {"BubbleGumFellowOutfit1", new UmaGrowthRates(0, 0, 10, 20, 0)},

            {"Fenomeno",        new UmaGrowthRates(0, 10, 0, 20, 0)},
            {"FenomenoOutfit1", new UmaGrowthRates(10, 10, 0, 10, 0)},

            {"AlmondEye", new UmaGrowthRates(10, 10, 10, 0, 0)},

            {"GranAlegria", new UmaGrowthRates(0, 0, 10, 20, 0)},

            {"LovesOnlyYou",        new UmaGrowthRates(10, 10, 0, 10, 0)},
            {"LovesOnlyYouOutfit1", new UmaGrowthRates(0, 10, 0, 10, 10)},

            {"ChronoGenesis", new UmaGrowthRates(10, 10, 0, 10, 0)},
            {"StayGold", new UmaGrowthRates(0, 10, 0, 20, 0)},

            {"Kiseki", new UmaGrowthRates(10, 0, 0, 10, 10)},

            {"VictoriePisa", new UmaGrowthRates(0, 10, 0, 10, 10)},

            {"LuckyLilac", new UmaGrowthRates(0, 0, 10, 10, 10)},

            {"AdmireGroove", new UmaGrowthRates(10, 0, 0, 10, 10)},

            {"DaringHeart", new UmaGrowthRates(0, 0, 0, 20, 10)},

            {"RedDesire", new UmaGrowthRates(10, 0, 0, 10, 10)},

            {"CurrenBouquetd'or", new UmaGrowthRates(0, 10, 0, 10, 10)},

            {"Rulership", new UmaGrowthRates(0, 10, 10, 0, 10)},

            {"Epiphaneia", new UmaGrowthRates(0, 10, 10, 0, 10)},

            {"Phalaenopsis", new UmaGrowthRates(0, 10, 10, 10, 0)},

            {"RoseKingdom", new UmaGrowthRates(0, 0, 10, 10, 10)},

        };
    }
}
