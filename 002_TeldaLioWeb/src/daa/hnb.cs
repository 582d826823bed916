/*
 * Supplies 321 static string getters, each tied to one fixed slot of bpoo. The slots run without
 * gaps from 7185 for BRe to 7505 for BUi, in the order the methods appear. Each getter returns its
 * slot's value when that value is not null. Otherwise it returns whatever bpop gives for three
 * constants: the same slot number, a start value and a length. The start values chain, since each
 * one equals the previous call's start plus the previous call's length, so together they cover the
 * span from 219178 to just below 224768 with no gap or overlap. Nothing here writes to bpoo, and
 * the getters need no particular call order.
 */
using System.Runtime.InteropServices;
namespace daa
{
    #pragma warning disable
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal partial class hnb
    {
        /// <summary>
        /// BRe opens the chain with slot 7185, start 219178 and length 17, so the next getter's
        /// start must be 219178 + 17 = 219195.
        /// </summary>
        public static string BRe()
        {
            // The `??` calls bpop only when bpoo[7185] is null. A non-null slot is returned at
            // once without reaching bpop, and if bpop yields null the getter returns null as well.
            return bpoo[7185] ?? bpop(7185, 219178, 17);
        }
        /// <summary>
        /// The start 219195 is BRe's start 219178 plus BRe's length 17, which is the chaining rule
        /// every later call keeps.
        /// </summary>
        public static string BRF()
        {
            // Slot 7186 is even and the name ends in an uppercase letter. Across the whole run,
            // uppercase endings fall on even slots and lowercase endings on odd ones, because the
            // names alternate A, a, B, b and so on while the slots rise by one.
            return bpoo[7186] ?? bpop(7186, 219195, 17);
        }
        public static string BRf()
        {
            // Length 15 moves the next start to 219212 + 15 = 219227, which is exactly BRG's
            // start.
            return bpoo[7187] ?? bpop(7187, 219212, 15);
        }
        public static string BRG()
        {
            // BRG and BRg both use length 11, so their starts differ by 11 (219227 then 219238),
            // and BRH begins at 219249.
            return bpoo[7188] ?? bpop(7188, 219227, 11);
        }
        public static string BRg()
        {
            return bpoo[7189] ?? bpop(7189, 219238, 11);
        }
        public static string BRH()
        {
            return bpoo[7190] ?? bpop(7190, 219249, 16);
        }
        public static string BRh()
        {
            // 219265 + 16 = 219281 gives BRI's start, so changing this length would misalign every
            // later start unless all of them were shifted too.
            return bpoo[7191] ?? bpop(7191, 219265, 16);
        }
        public static string BRI()
        {
            // Length 27 is among the longest here, so BRi's start jumps to 219281 + 27 = 219308.
            return bpoo[7192] ?? bpop(7192, 219281, 27);
        }
        public static string BRi()
        {
            return bpoo[7193] ?? bpop(7193, 219308, 24);
        }
        public static string BRJ()
        {
            // BRJ spans 30, which puts BRj at 219332 + 30 = 219362.
            return bpoo[7194] ?? bpop(7194, 219332, 30);
        }
        public static string BRj()
        {
            return bpoo[7195] ?? bpop(7195, 219362, 26);
        }
        /// <summary>
        /// BRK carries length 33, the largest in the file, so BRk starts at 219388 + 33 = 219421.
        /// </summary>
        public static string BRK()
        {
            // Slot 7196 is the twelfth getter, because 7196 − 7185 = 11 counting from zero.
            return bpoo[7196] ?? bpop(7196, 219388, 33);
        }
        public static string BRk()
        {
            return bpoo[7197] ?? bpop(7197, 219421, 23);
        }
        /// <summary>
        /// Nothing in these getters serializes access, so two threads that read a null bpoo[7198]
        /// at the same moment both go on to call bpop.
        /// </summary>
        public static string BRL()
        {
            return bpoo[7198] ?? bpop(7198, 219444, 22);
        }
        public static string BRl()
        {
            return bpoo[7199] ?? bpop(7199, 219466, 15);
        }
        public static string BRM()
        {
            // bpoo must accept every index these getters read, from 7185 up to 7505. Here the slot
            // is 7200, the sixteenth one.
            return bpoo[7200] ?? bpop(7200, 219481, 15);
        }
        public static string BRm()
        {
            return bpoo[7201] ?? bpop(7201, 219496, 19);
        }
        public static string BRN()
        {
            // 219515 follows from BRm's start 219496 plus its length 19.
            return bpoo[7202] ?? bpop(7202, 219515, 15);
        }
        public static string BRn()
        {
            return bpoo[7203] ?? bpop(7203, 219530, 16);
        }
        public static string BRO()
        {
            return bpoo[7204] ?? bpop(7204, 219546, 16);
        }
        public static string BRo()
        {
            return bpoo[7205] ?? bpop(7205, 219562, 20);
        }
        public static string BRP()
        {
            return bpoo[7206] ?? bpop(7206, 219582, 20);
        }
        public static string BRp()
        {
            // The 17 here sets BRQ's start to 219602 + 17 = 219619.
            return bpoo[7207] ?? bpop(7207, 219602, 17);
        }
        public static string BRQ()
        {
            return bpoo[7208] ?? bpop(7208, 219619, 23);
        }
        public static string BRq()
        {
            return bpoo[7209] ?? bpop(7209, 219642, 24);
        }
        public static string BRR()
        {
            return bpoo[7210] ?? bpop(7210, 219666, 15);
        }
        /// <summary>
        /// BRr has one of the short lengths, 10, so BRS begins at 219681 + 10 = 219691.
        /// </summary>
        public static string BRr()
        {
            return bpoo[7211] ?? bpop(7211, 219681, 10);
        }
        /// <summary>
        /// After BRS's 27, BRs begins at 219691 + 27 = 219718.
        /// </summary>
        public static string BRS()
        {
            return bpoo[7212] ?? bpop(7212, 219691, 27);
        }
        public static string BRs()
        {
            return bpoo[7213] ?? bpop(7213, 219718, 14);
        }
        public static string BRT()
        {
            return bpoo[7214] ?? bpop(7214, 219732, 12);
        }
        /// <summary>
        /// BRT spans 12, and 219732 + 12 = 219744 is this getter's start.
        /// </summary>
        public static string BRt()
        {
            return bpoo[7215] ?? bpop(7215, 219744, 18);
        }
        public static string BRU()
        {
            return bpoo[7216] ?? bpop(7216, 219762, 19);
        }
        public static string BRu()
        {
            return bpoo[7217] ?? bpop(7217, 219781, 19);
        }
        public static string BRV()
        {
            return bpoo[7218] ?? bpop(7218, 219800, 13);
        }
        public static string BRv()
        {
            return bpoo[7219] ?? bpop(7219, 219813, 14);
        }
        public static string BRW()
        {
            return bpoo[7220] ?? bpop(7220, 219827, 15);
        }
        public static string BRw()
        {
            return bpoo[7221] ?? bpop(7221, 219842, 16);
        }
        /// <summary>
        /// BRw ends at 219842 + 16 = 219858, which is where BRX begins.
        /// </summary>
        public static string BRX()
        {
            return bpoo[7222] ?? bpop(7222, 219858, 19);
        }
        public static string BRx()
        {
            return bpoo[7223] ?? bpop(7223, 219877, 15);
        }
        public static string BRY()
        {
            return bpoo[7224] ?? bpop(7224, 219892, 16);
        }
        public static string BRy()
        {
            return bpoo[7225] ?? bpop(7225, 219908, 12);
        }
        /// <summary>
        /// BRZ at slot 7226 is the last even slot of the BR block. BRz at 7227 then closes the
        /// block, which holds 43 getters from BRe onward.
        /// </summary>
        public static string BRZ()
        {
            return bpoo[7226] ?? bpop(7226, 219920, 17);
        }
        /// <summary>
        /// 219920 + 17 = 219937 is BRz's start, and its length 13 leads to 219950.
        /// </summary>
        public static string BRz()
        {
            return bpoo[7227] ?? bpop(7227, 219937, 13);
        }
        /// <summary>
        /// The prefix changes to Br here, but the slot count does not restart, so BrA takes slot
        /// 7228 straight after BRz's 7227. Its start 219950 is 219937 + 13.
        /// </summary>
        public static string BrA()
        {
            return bpoo[7228] ?? bpop(7228, 219950, 14);
        }
        public static string Bra()
        {
            return bpoo[7229] ?? bpop(7229, 219964, 15);
        }
        /// <summary>
        /// Bra spans 15 from 219964, so BrB starts at 219979.
        /// </summary>
        public static string BrB()
        {
            return bpoo[7230] ?? bpop(7230, 219979, 16);
        }
        public static string Brb()
        {
            return bpoo[7231] ?? bpop(7231, 219995, 17);
        }
        public static string BrC()
        {
            return bpoo[7232] ?? bpop(7232, 220012, 15);
        }
        public static string Brc()
        {
            return bpoo[7233] ?? bpop(7233, 220027, 14);
        }
        public static string BrD()
        {
            return bpoo[7234] ?? bpop(7234, 220041, 13);
        }
        /// <summary>
        /// BrD's length 13 takes its start 220041 to 220054, Brd's start.
        /// </summary>
        public static string Brd()
        {
            return bpoo[7235] ?? bpop(7235, 220054, 17);
        }
        public static string BrE()
        {
            return bpoo[7236] ?? bpop(7236, 220071, 16);
        }
        public static string Bre()
        {
            return bpoo[7237] ?? bpop(7237, 220087, 17);
        }
        public static string BrF()
        {
            return bpoo[7238] ?? bpop(7238, 220104, 15);
        }
        /// <summary>
        /// Brf spans 27 from 220119, so BrG begins at 220146.
        /// </summary>
        public static string Brf()
        {
            return bpoo[7239] ?? bpop(7239, 220119, 27);
        }
        public static string BrG()
        {
            return bpoo[7240] ?? bpop(7240, 220146, 16);
        }
        public static string Brg()
        {
            return bpoo[7241] ?? bpop(7241, 220162, 18);
        }
        public static string BrH()
        {
            return bpoo[7242] ?? bpop(7242, 220180, 19);
        }
        public static string Brh()
        {
            return bpoo[7243] ?? bpop(7243, 220199, 15);
        }
        public static string BrI()
        {
            return bpoo[7244] ?? bpop(7244, 220214, 12);
        }
        /// <summary>
        /// Length 24 moves the chain from 220226 to 220250 for BrJ.
        /// </summary>
        public static string Bri()
        {
            return bpoo[7245] ?? bpop(7245, 220226, 24);
        }
        public static string BrJ()
        {
            return bpoo[7246] ?? bpop(7246, 220250, 18);
        }
        public static string Brj()
        {
            return bpoo[7247] ?? bpop(7247, 220268, 18);
        }
        public static string BrK()
        {
            return bpoo[7248] ?? bpop(7248, 220286, 19);
        }
        public static string Brk()
        {
            return bpoo[7249] ?? bpop(7249, 220305, 15);
        }
        public static string BrL()
        {
            return bpoo[7250] ?? bpop(7250, 220320, 17);
        }
        /// <summary>
        /// Brl has the shortest length in the file, 5, so BrM starts only 5 after it: 220337 + 5 =
        /// 220342.
        /// </summary>
        public static string Brl()
        {
            return bpoo[7251] ?? bpop(7251, 220337, 5);
        }
        /// <summary>
        /// BrM's 22 carries the start from 220342 to 220364.
        /// </summary>
        public static string BrM()
        {
            return bpoo[7252] ?? bpop(7252, 220342, 22);
        }
        public static string Brm()
        {
            return bpoo[7253] ?? bpop(7253, 220364, 16);
        }
        public static string BrN()
        {
            return bpoo[7254] ?? bpop(7254, 220380, 20);
        }
        public static string Brn()
        {
            return bpoo[7255] ?? bpop(7255, 220400, 14);
        }
        public static string BrO()
        {
            return bpoo[7256] ?? bpop(7256, 220414, 15);
        }
        public static string Bro()
        {
            return bpoo[7257] ?? bpop(7257, 220429, 14);
        }
        public static string BrP()
        {
            return bpoo[7258] ?? bpop(7258, 220443, 21);
        }
        public static string Brp()
        {
            return bpoo[7259] ?? bpop(7259, 220464, 19);
        }
        public static string BrQ()
        {
            return bpoo[7260] ?? bpop(7260, 220483, 20);
        }
        public static string Brq()
        {
            return bpoo[7261] ?? bpop(7261, 220503, 20);
        }
        /// <summary>
        /// BrR spans 25, so Brr starts at 220523 + 25 = 220548.
        /// </summary>
        public static string BrR()
        {
            return bpoo[7262] ?? bpop(7262, 220523, 25);
        }
        public static string Brr()
        {
            return bpoo[7263] ?? bpop(7263, 220548, 20);
        }
        public static string BrS()
        {
            return bpoo[7264] ?? bpop(7264, 220568, 13);
        }
        /// <summary>
        /// Brs at 220581 is BrS's 220568 plus 13.
        /// </summary>
        public static string Brs()
        {
            // The 26 here gives BrT's start as 220581 + 26 = 220607.
            return bpoo[7265] ?? bpop(7265, 220581, 26);
        }
        public static string BrT()
        {
            return bpoo[7266] ?? bpop(7266, 220607, 22);
        }
        public static string Brt()
        {
            return bpoo[7267] ?? bpop(7267, 220629, 11);
        }
        public static string BrU()
        {
            return bpoo[7268] ?? bpop(7268, 220640, 16);
        }
        public static string Bru()
        {
            return bpoo[7269] ?? bpop(7269, 220656, 16);
        }
        public static string BrV()
        {
            return bpoo[7270] ?? bpop(7270, 220672, 12);
        }
        public static string Brv()
        {
            return bpoo[7271] ?? bpop(7271, 220684, 17);
        }
        public static string BrW()
        {
            return bpoo[7272] ?? bpop(7272, 220701, 19);
        }
        public static string Brw()
        {
            return bpoo[7273] ?? bpop(7273, 220720, 14);
        }
        public static string BrX()
        {
            return bpoo[7274] ?? bpop(7274, 220734, 16);
        }
        public static string Brx()
        {
            return bpoo[7275] ?? bpop(7275, 220750, 19);
        }
        public static string BrY()
        {
            return bpoo[7276] ?? bpop(7276, 220769, 17);
        }
        public static string Bry()
        {
            return bpoo[7277] ?? bpop(7277, 220786, 17);
        }
        public static string BrZ()
        {
            return bpoo[7278] ?? bpop(7278, 220803, 15);
        }
        /// <summary>
        /// Brz closes the Br block at slot 7279. From BrA at 7228 the block holds 52 getters, one
        /// for each upper and lower letter.
        /// </summary>
        public static string Brz()
        {
            // 220818 + 22 = 220840, which is BSA's start.
            return bpoo[7279] ?? bpop(7279, 220818, 22);
        }
        /// <summary>
        /// BSA opens the BS block at slot 7280, continuing from Brz's 7279. Its start 220840 comes
        /// from Brz's start plus 22.
        /// </summary>
        public static string BSA()
        {
            return bpoo[7280] ?? bpop(7280, 220840, 18);
        }
        public static string BSa()
        {
            return bpoo[7281] ?? bpop(7281, 220858, 13);
        }
        public static string BSB()
        {
            return bpoo[7282] ?? bpop(7282, 220871, 17);
        }
        public static string BSb()
        {
            return bpoo[7283] ?? bpop(7283, 220888, 17);
        }
        public static string BSC()
        {
            return bpoo[7284] ?? bpop(7284, 220905, 14);
        }
        public static string BSc()
        {
            // BSc's length 12 leads to BSD at 220919 + 12 = 220931.
            return bpoo[7285] ?? bpop(7285, 220919, 12);
        }
        public static string BSD()
        {
            return bpoo[7286] ?? bpop(7286, 220931, 16);
        }
        public static string BSd()
        {
            return bpoo[7287] ?? bpop(7287, 220947, 14);
        }
        public static string BSE()
        {
            return bpoo[7288] ?? bpop(7288, 220961, 17);
        }
        public static string BSe()
        {
            return bpoo[7289] ?? bpop(7289, 220978, 16);
        }
        public static string BSF()
        {
            return bpoo[7290] ?? bpop(7290, 220994, 17);
        }
        public static string BSf()
        {
            return bpoo[7291] ?? bpop(7291, 221011, 12);
        }
        public static string BSG()
        {
            return bpoo[7292] ?? bpop(7292, 221023, 19);
        }
        public static string BSg()
        {
            return bpoo[7293] ?? bpop(7293, 221042, 17);
        }
        public static string BSH()
        {
            return bpoo[7294] ?? bpop(7294, 221059, 17);
        }
        public static string BSh()
        {
            return bpoo[7295] ?? bpop(7295, 221076, 19);
        }
        /// <summary>
        /// BSI spans 10, so BSi starts at 221095 + 10 = 221105.
        /// </summary>
        public static string BSI()
        {
            return bpoo[7296] ?? bpop(7296, 221095, 10);
        }
        public static string BSi()
        {
            return bpoo[7297] ?? bpop(7297, 221105, 19);
        }
        public static string BSJ()
        {
            return bpoo[7298] ?? bpop(7298, 221124, 19);
        }
        public static string BSj()
        {
            return bpoo[7299] ?? bpop(7299, 221143, 13);
        }
        public static string BSK()
        {
            return bpoo[7300] ?? bpop(7300, 221156, 15);
        }
        public static string BSk()
        {
            return bpoo[7301] ?? bpop(7301, 221171, 18);
        }
        public static string BSL()
        {
            return bpoo[7302] ?? bpop(7302, 221189, 11);
        }
        public static string BSl()
        {
            return bpoo[7303] ?? bpop(7303, 221200, 15);
        }
        public static string BSM()
        {
            return bpoo[7304] ?? bpop(7304, 221215, 15);
        }
        public static string BSm()
        {
            return bpoo[7305] ?? bpop(7305, 221230, 13);
        }
        public static string BSN()
        {
            return bpoo[7306] ?? bpop(7306, 221243, 15);
        }
        public static string BSn()
        {
            return bpoo[7307] ?? bpop(7307, 221258, 15);
        }
        public static string BSO()
        {
            return bpoo[7308] ?? bpop(7308, 221273, 15);
        }
        /// <summary>
        /// BSo spans 21 and moves the start from 221288 to 221309.
        /// </summary>
        public static string BSo()
        {
            return bpoo[7309] ?? bpop(7309, 221288, 21);
        }
        public static string BSP()
        {
            return bpoo[7310] ?? bpop(7310, 221309, 13);
        }
        public static string BSp()
        {
            return bpoo[7311] ?? bpop(7311, 221322, 22);
        }
        public static string BSQ()
        {
            return bpoo[7312] ?? bpop(7312, 221344, 16);
        }
        public static string BSq()
        {
            return bpoo[7313] ?? bpop(7313, 221360, 13);
        }
        public static string BSR()
        {
            return bpoo[7314] ?? bpop(7314, 221373, 11);
        }
        public static string BSr()
        {
            return bpoo[7315] ?? bpop(7315, 221384, 15);
        }
        public static string BSS()
        {
            return bpoo[7316] ?? bpop(7316, 221399, 11);
        }
        /// <summary>
        /// BSs has 25, so BST begins at 221410 + 25 = 221435.
        /// </summary>
        public static string BSs()
        {
            return bpoo[7317] ?? bpop(7317, 221410, 25);
        }
        public static string BST()
        {
            return bpoo[7318] ?? bpop(7318, 221435, 19);
        }
        public static string BSt()
        {
            return bpoo[7319] ?? bpop(7319, 221454, 15);
        }
        public static string BSU()
        {
            return bpoo[7320] ?? bpop(7320, 221469, 20);
        }
        /// <summary>
        /// BSu is one of the short ones at 9: 221489 + 9 = 221498 for BSV.
        /// </summary>
        public static string BSu()
        {
            return bpoo[7321] ?? bpop(7321, 221489, 9);
        }
        public static string BSV()
        {
            return bpoo[7322] ?? bpop(7322, 221498, 19);
        }
        public static string BSv()
        {
            return bpoo[7323] ?? bpop(7323, 221517, 13);
        }
        public static string BSW()
        {
            return bpoo[7324] ?? bpop(7324, 221530, 13);
        }
        public static string BSw()
        {
            return bpoo[7325] ?? bpop(7325, 221543, 17);
        }
        public static string BSX()
        {
            return bpoo[7326] ?? bpop(7326, 221560, 11);
        }
        public static string BSx()
        {
            return bpoo[7327] ?? bpop(7327, 221571, 11);
        }
        public static string BSY()
        {
            return bpoo[7328] ?? bpop(7328, 221582, 13);
        }
        public static string BSy()
        {
            return bpoo[7329] ?? bpop(7329, 221595, 13);
        }
        public static string BSZ()
        {
            return bpoo[7330] ?? bpop(7330, 221608, 13);
        }
        /// <summary>
        /// BSz ends the BS block at slot 7331, 52 slots after BSA's 7280 counted inclusively.
        /// 221621 + 23 = 221644 starts the next block.
        /// </summary>
        public static string BSz()
        {
            return bpoo[7331] ?? bpop(7331, 221621, 23);
        }
        /// <summary>
        /// BsA takes slot 7332 with start 221644, the value left by BSz.
        /// </summary>
        public static string BsA()
        {
            return bpoo[7332] ?? bpop(7332, 221644, 17);
        }
        public static string Bsa()
        {
            return bpoo[7333] ?? bpop(7333, 221661, 20);
        }
        /// <summary>
        /// BsB spans 24, so Bsb begins at 221681 + 24 = 221705.
        /// </summary>
        public static string BsB()
        {
            return bpoo[7334] ?? bpop(7334, 221681, 24);
        }
        public static string Bsb()
        {
            return bpoo[7335] ?? bpop(7335, 221705, 19);
        }
        public static string BsC()
        {
            return bpoo[7336] ?? bpop(7336, 221724, 11);
        }
        public static string Bsc()
        {
            return bpoo[7337] ?? bpop(7337, 221735, 14);
        }
        /// <summary>
        /// BsD's 25 sets Bsd's start to 221749 + 25 = 221774.
        /// </summary>
        public static string BsD()
        {
            return bpoo[7338] ?? bpop(7338, 221749, 25);
        }
        public static string Bsd()
        {
            return bpoo[7339] ?? bpop(7339, 221774, 20);
        }
        public static string BsE()
        {
            return bpoo[7340] ?? bpop(7340, 221794, 12);
        }
        public static string Bse()
        {
            return bpoo[7341] ?? bpop(7341, 221806, 15);
        }
        public static string BsF()
        {
            return bpoo[7342] ?? bpop(7342, 221821, 14);
        }
        public static string Bsf()
        {
            return bpoo[7343] ?? bpop(7343, 221835, 16);
        }
        public static string BsG()
        {
            return bpoo[7344] ?? bpop(7344, 221851, 21);
        }
        public static string Bsg()
        {
            return bpoo[7345] ?? bpop(7345, 221872, 18);
        }
        /// <summary>
        /// BsH's 23 gives Bsh its start: 221890 + 23 = 221913.
        /// </summary>
        public static string BsH()
        {
            return bpoo[7346] ?? bpop(7346, 221890, 23);
        }
        public static string Bsh()
        {
            return bpoo[7347] ?? bpop(7347, 221913, 17);
        }
        public static string BsI()
        {
            return bpoo[7348] ?? bpop(7348, 221930, 21);
        }
        public static string Bsi()
        {
            return bpoo[7349] ?? bpop(7349, 221951, 15);
        }
        public static string BsJ()
        {
            return bpoo[7350] ?? bpop(7350, 221966, 17);
        }
        public static string Bsj()
        {
            return bpoo[7351] ?? bpop(7351, 221983, 18);
        }
        public static string BsK()
        {
            return bpoo[7352] ?? bpop(7352, 222001, 21);
        }
        public static string Bsk()
        {
            return bpoo[7353] ?? bpop(7353, 222022, 15);
        }
        public static string BsL()
        {
            return bpoo[7354] ?? bpop(7354, 222037, 13);
        }
        public static string Bsl()
        {
            return bpoo[7355] ?? bpop(7355, 222050, 19);
        }
        public static string BsM()
        {
            return bpoo[7356] ?? bpop(7356, 222069, 22);
        }
        public static string Bsm()
        {
            return bpoo[7357] ?? bpop(7357, 222091, 13);
        }
        public static string BsN()
        {
            return bpoo[7358] ?? bpop(7358, 222104, 15);
        }
        /// <summary>
        /// Bsn and BsO both have length 9, so the starts step 222119, 222128 and then 222137.
        /// </summary>
        public static string Bsn()
        {
            return bpoo[7359] ?? bpop(7359, 222119, 9);
        }
        public static string BsO()
        {
            return bpoo[7360] ?? bpop(7360, 222128, 9);
        }
        public static string Bso()
        {
            return bpoo[7361] ?? bpop(7361, 222137, 11);
        }
        public static string BsP()
        {
            return bpoo[7362] ?? bpop(7362, 222148, 11);
        }
        public static string Bsp()
        {
            return bpoo[7363] ?? bpop(7363, 222159, 12);
        }
        public static string BsQ()
        {
            return bpoo[7364] ?? bpop(7364, 222171, 10);
        }
        public static string Bsq()
        {
            return bpoo[7365] ?? bpop(7365, 222181, 16);
        }
        /// <summary>
        /// BsR spans 22, which is why Bsr sits at 222197 + 22 = 222219.
        /// </summary>
        public static string BsR()
        {
            return bpoo[7366] ?? bpop(7366, 222197, 22);
        }
        public static string Bsr()
        {
            return bpoo[7367] ?? bpop(7367, 222219, 12);
        }
        public static string BsS()
        {
            return bpoo[7368] ?? bpop(7368, 222231, 13);
        }
        public static string Bss()
        {
            return bpoo[7369] ?? bpop(7369, 222244, 12);
        }
        public static string BsT()
        {
            return bpoo[7370] ?? bpop(7370, 222256, 13);
        }
        /// <summary>
        /// Bst's 23 moves the chain from 222269 to 222292.
        /// </summary>
        public static string Bst()
        {
            return bpoo[7371] ?? bpop(7371, 222269, 23);
        }
        public static string BsU()
        {
            return bpoo[7372] ?? bpop(7372, 222292, 12);
        }
        public static string Bsu()
        {
            return bpoo[7373] ?? bpop(7373, 222304, 14);
        }
        public static string BsV()
        {
            return bpoo[7374] ?? bpop(7374, 222318, 19);
        }
        /// <summary>
        /// Bsv spans 24, putting BsW at 222337 + 24 = 222361.
        /// </summary>
        public static string Bsv()
        {
            return bpoo[7375] ?? bpop(7375, 222337, 24);
        }
        public static string BsW()
        {
            return bpoo[7376] ?? bpop(7376, 222361, 17);
        }
        public static string Bsw()
        {
            return bpoo[7377] ?? bpop(7377, 222378, 24);
        }
        public static string BsX()
        {
            return bpoo[7378] ?? bpop(7378, 222402, 15);
        }
        public static string Bsx()
        {
            return bpoo[7379] ?? bpop(7379, 222417, 17);
        }
        public static string BsY()
        {
            return bpoo[7380] ?? bpop(7380, 222434, 19);
        }
        public static string Bsy()
        {
            return bpoo[7381] ?? bpop(7381, 222453, 20);
        }
        public static string BsZ()
        {
            return bpoo[7382] ?? bpop(7382, 222473, 22);
        }
        /// <summary>
        /// Bsz at slot 7383 closes the Bs block. Its start 222495 plus 14 yields 222509 for BTA.
        /// </summary>
        public static string Bsz()
        {
            return bpoo[7383] ?? bpop(7383, 222495, 14);
        }
        /// <summary>
        /// BTA opens the BT block at slot 7384, picking up from 222509.
        /// </summary>
        public static string BTA()
        {
            return bpoo[7384] ?? bpop(7384, 222509, 16);
        }
        public static string BTa()
        {
            return bpoo[7385] ?? bpop(7385, 222525, 22);
        }
        public static string BTB()
        {
            return bpoo[7386] ?? bpop(7386, 222547, 23);
        }
        public static string BTb()
        {
            return bpoo[7387] ?? bpop(7387, 222570, 19);
        }
        public static string BTC()
        {
            return bpoo[7388] ?? bpop(7388, 222589, 19);
        }
        public static string BTc()
        {
            return bpoo[7389] ?? bpop(7389, 222608, 12);
        }
        /// <summary>
        /// BTD's 26 makes BTd start at 222620 + 26 = 222646, and BTd's own length 9 then leads to
        /// 222655.
        /// </summary>
        public static string BTD()
        {
            return bpoo[7390] ?? bpop(7390, 222620, 26);
        }
        public static string BTd()
        {
            return bpoo[7391] ?? bpop(7391, 222646, 9);
        }
        public static string BTE()
        {
            return bpoo[7392] ?? bpop(7392, 222655, 15);
        }
        public static string BTe()
        {
            return bpoo[7393] ?? bpop(7393, 222670, 13);
        }
        public static string BTF()
        {
            return bpoo[7394] ?? bpop(7394, 222683, 21);
        }
        public static string BTf()
        {
            return bpoo[7395] ?? bpop(7395, 222704, 23);
        }
        public static string BTG()
        {
            return bpoo[7396] ?? bpop(7396, 222727, 23);
        }
        public static string BTg()
        {
            return bpoo[7397] ?? bpop(7397, 222750, 22);
        }
        public static string BTH()
        {
            return bpoo[7398] ?? bpop(7398, 222772, 24);
        }
        public static string BTh()
        {
            return bpoo[7399] ?? bpop(7399, 222796, 24);
        }
        /// <summary>
        /// BTI spans 25, so BTi begins at 222820 + 25 = 222845.
        /// </summary>
        public static string BTI()
        {
            return bpoo[7400] ?? bpop(7400, 222820, 25);
        }
        public static string BTi()
        {
            return bpoo[7401] ?? bpop(7401, 222845, 27);
        }
        /// <summary>
        /// Three long spans follow one another around here: BTi 27, BTJ 29 and, after BTj's 10, BTK
        /// 30. These give 222845 → 222872 → 222901 → 222911 → 222941.
        /// </summary>
        public static string BTJ()
        {
            return bpoo[7402] ?? bpop(7402, 222872, 29);
        }
        public static string BTj()
        {
            return bpoo[7403] ?? bpop(7403, 222901, 10);
        }
        /// <summary>
        /// BTK's start 222911 is BTj's 222901 plus its short length 10.
        /// </summary>
        public static string BTK()
        {
            return bpoo[7404] ?? bpop(7404, 222911, 30);
        }
        public static string BTk()
        {
            return bpoo[7405] ?? bpop(7405, 222941, 15);
        }
        public static string BTL()
        {
            return bpoo[7406] ?? bpop(7406, 222956, 18);
        }
        public static string BTl()
        {
            return bpoo[7407] ?? bpop(7407, 222974, 17);
        }
        public static string BTM()
        {
            return bpoo[7408] ?? bpop(7408, 222991, 18);
        }
        public static string BTm()
        {
            return bpoo[7409] ?? bpop(7409, 223009, 18);
        }
        public static string BTN()
        {
            return bpoo[7410] ?? bpop(7410, 223027, 19);
        }
        public static string BTn()
        {
            return bpoo[7411] ?? bpop(7411, 223046, 17);
        }
        public static string BTO()
        {
            return bpoo[7412] ?? bpop(7412, 223063, 18);
        }
        public static string BTo()
        {
            return bpoo[7413] ?? bpop(7413, 223081, 15);
        }
        public static string BTP()
        {
            return bpoo[7414] ?? bpop(7414, 223096, 16);
        }
        public static string BTp()
        {
            return bpoo[7415] ?? bpop(7415, 223112, 17);
        }
        /// <summary>
        /// BTQ has length 7, so BTq starts at 223129 + 7 = 223136.
        /// </summary>
        public static string BTQ()
        {
            return bpoo[7416] ?? bpop(7416, 223129, 7);
        }
        public static string BTq()
        {
            return bpoo[7417] ?? bpop(7417, 223136, 13);
        }
        public static string BTR()
        {
            return bpoo[7418] ?? bpop(7418, 223149, 13);
        }
        public static string BTr()
        {
            return bpoo[7419] ?? bpop(7419, 223162, 11);
        }
        public static string BTS()
        {
            return bpoo[7420] ?? bpop(7420, 223173, 15);
        }
        /// <summary>
        /// BTs spans 24 and shifts the start from 223188 to 223212 for BTT.
        /// </summary>
        public static string BTs()
        {
            return bpoo[7421] ?? bpop(7421, 223188, 24);
        }
        public static string BTT()
        {
            return bpoo[7422] ?? bpop(7422, 223212, 21);
        }
        public static string BTt()
        {
            return bpoo[7423] ?? bpop(7423, 223233, 16);
        }
        public static string BTU()
        {
            return bpoo[7424] ?? bpop(7424, 223249, 15);
        }
        public static string BTu()
        {
            return bpoo[7425] ?? bpop(7425, 223264, 18);
        }
        public static string BTV()
        {
            return bpoo[7426] ?? bpop(7426, 223282, 14);
        }
        public static string BTv()
        {
            return bpoo[7427] ?? bpop(7427, 223296, 19);
        }
        public static string BTW()
        {
            return bpoo[7428] ?? bpop(7428, 223315, 17);
        }
        public static string BTw()
        {
            return bpoo[7429] ?? bpop(7429, 223332, 20);
        }
        public static string BTX()
        {
            return bpoo[7430] ?? bpop(7430, 223352, 19);
        }
        public static string BTx()
        {
            return bpoo[7431] ?? bpop(7431, 223371, 15);
        }
        public static string BTY()
        {
            return bpoo[7432] ?? bpop(7432, 223386, 12);
        }
        public static string BTy()
        {
            return bpoo[7433] ?? bpop(7433, 223398, 12);
        }
        /// <summary>
        /// BTZ and BTy both use 12, and BTZ sits at 223398 + 12 = 223410.
        /// </summary>
        public static string BTZ()
        {
            return bpoo[7434] ?? bpop(7434, 223410, 12);
        }
        /// <summary>
        /// BTz closes the BT block at slot 7435, and its 18 gives 223422 + 18 = 223440.
        /// </summary>
        public static string BTz()
        {
            return bpoo[7435] ?? bpop(7435, 223422, 18);
        }
        /// <summary>
        /// BtA begins the Bt block at slot 7436 and start 223440.
        /// </summary>
        public static string BtA()
        {
            return bpoo[7436] ?? bpop(7436, 223440, 21);
        }
        public static string Bta()
        {
            return bpoo[7437] ?? bpop(7437, 223461, 23);
        }
        public static string BtB()
        {
            return bpoo[7438] ?? bpop(7438, 223484, 23);
        }
        public static string Btb()
        {
            return bpoo[7439] ?? bpop(7439, 223507, 24);
        }
        /// <summary>
        /// BtC and Btc both span 26, so their starts are 223531 and 223557, and BtD begins at
        /// 223583.
        /// </summary>
        public static string BtC()
        {
            return bpoo[7440] ?? bpop(7440, 223531, 26);
        }
        public static string Btc()
        {
            return bpoo[7441] ?? bpop(7441, 223557, 26);
        }
        public static string BtD()
        {
            return bpoo[7442] ?? bpop(7442, 223583, 22);
        }
        public static string Btd()
        {
            return bpoo[7443] ?? bpop(7443, 223605, 24);
        }
        public static string BtE()
        {
            return bpoo[7444] ?? bpop(7444, 223629, 24);
        }
        /// <summary>
        /// Bte's 29 carries the start from 223653 to 223682.
        /// </summary>
        public static string Bte()
        {
            return bpoo[7445] ?? bpop(7445, 223653, 29);
        }
        /// <summary>
        /// BtF has length 31, the second largest in the file, so Btf begins at 223682 + 31 =
        /// 223713.
        /// </summary>
        public static string BtF()
        {
            return bpoo[7446] ?? bpop(7446, 223682, 31);
        }
        public static string Btf()
        {
            return bpoo[7447] ?? bpop(7447, 223713, 25);
        }
        public static string BtG()
        {
            return bpoo[7448] ?? bpop(7448, 223738, 27);
        }
        public static string Btg()
        {
            return bpoo[7449] ?? bpop(7449, 223765, 18);
        }
        /// <summary>
        /// BtH spans only 10, so Bth starts at 223783 + 10 = 223793.
        /// </summary>
        public static string BtH()
        {
            return bpoo[7450] ?? bpop(7450, 223783, 10);
        }
        public static string Bth()
        {
            return bpoo[7451] ?? bpop(7451, 223793, 19);
        }
        public static string BtI()
        {
            return bpoo[7452] ?? bpop(7452, 223812, 20);
        }
        public static string Bti()
        {
            return bpoo[7453] ?? bpop(7453, 223832, 17);
        }
        public static string BtJ()
        {
            return bpoo[7454] ?? bpop(7454, 223849, 14);
        }
        public static string Btj()
        {
            return bpoo[7455] ?? bpop(7455, 223863, 23);
        }
        public static string BtK()
        {
            return bpoo[7456] ?? bpop(7456, 223886, 18);
        }
        public static string Btk()
        {
            return bpoo[7457] ?? bpop(7457, 223904, 21);
        }
        public static string BtL()
        {
            return bpoo[7458] ?? bpop(7458, 223925, 18);
        }
        public static string Btl()
        {
            return bpoo[7459] ?? bpop(7459, 223943, 24);
        }
        /// <summary>
        /// BtM also spans 31, taking 223967 to 223998.
        /// </summary>
        public static string BtM()
        {
            return bpoo[7460] ?? bpop(7460, 223967, 31);
        }
        public static string Btm()
        {
            return bpoo[7461] ?? bpop(7461, 223998, 21);
        }
        /// <summary>
        /// BtN's 30 sets Btn's start to 224019 + 30 = 224049.
        /// </summary>
        public static string BtN()
        {
            return bpoo[7462] ?? bpop(7462, 224019, 30);
        }
        public static string Btn()
        {
            return bpoo[7463] ?? bpop(7463, 224049, 20);
        }
        public static string BtO()
        {
            return bpoo[7464] ?? bpop(7464, 224069, 15);
        }
        public static string Bto()
        {
            return bpoo[7465] ?? bpop(7465, 224084, 16);
        }
        public static string BtP()
        {
            return bpoo[7466] ?? bpop(7466, 224100, 20);
        }
        public static string Btp()
        {
            return bpoo[7467] ?? bpop(7467, 224120, 18);
        }
        public static string BtQ()
        {
            return bpoo[7468] ?? bpop(7468, 224138, 15);
        }
        public static string Btq()
        {
            return bpoo[7469] ?? bpop(7469, 224153, 14);
        }
        public static string BtR()
        {
            return bpoo[7470] ?? bpop(7470, 224167, 17);
        }
        public static string Btr()
        {
            return bpoo[7471] ?? bpop(7471, 224184, 13);
        }
        public static string BtS()
        {
            return bpoo[7472] ?? bpop(7472, 224197, 21);
        }
        public static string Bts()
        {
            return bpoo[7473] ?? bpop(7473, 224218, 23);
        }
        public static string BtT()
        {
            return bpoo[7474] ?? bpop(7474, 224241, 15);
        }
        public static string Btt()
        {
            return bpoo[7475] ?? bpop(7475, 224256, 18);
        }
        public static string BtU()
        {
            return bpoo[7476] ?? bpop(7476, 224274, 18);
        }
        public static string Btu()
        {
            return bpoo[7477] ?? bpop(7477, 224292, 19);
        }
        public static string BtV()
        {
            return bpoo[7478] ?? bpop(7478, 224311, 11);
        }
        public static string Btv()
        {
            return bpoo[7479] ?? bpop(7479, 224322, 15);
        }
        public static string BtW()
        {
            return bpoo[7480] ?? bpop(7480, 224337, 17);
        }
        public static string Btw()
        {
            return bpoo[7481] ?? bpop(7481, 224354, 17);
        }
        public static string BtX()
        {
            return bpoo[7482] ?? bpop(7482, 224371, 22);
        }
        public static string Btx()
        {
            return bpoo[7483] ?? bpop(7483, 224393, 19);
        }
        public static string BtY()
        {
            return bpoo[7484] ?? bpop(7484, 224412, 20);
        }
        public static string Bty()
        {
            return bpoo[7485] ?? bpop(7485, 224432, 19);
        }
        public static string BtZ()
        {
            return bpoo[7486] ?? bpop(7486, 224451, 21);
        }
        /// <summary>
        /// Btz ends the Bt block at slot 7487, and 224472 + 14 = 224486 becomes BUA's start.
        /// </summary>
        public static string Btz()
        {
            return bpoo[7487] ?? bpop(7487, 224472, 14);
        }
        /// <summary>
        /// BUA opens the BU block at slot 7488. Only 18 getters are shown in this block, ending at
        /// BUi.
        /// </summary>
        public static string BUA()
        {
            return bpoo[7488] ?? bpop(7488, 224486, 13);
        }
        public static string BUa()
        {
            return bpoo[7489] ?? bpop(7489, 224499, 17);
        }
        /// <summary>
        /// BUB spans 9 from 224516, so BUb begins at 224525.
        /// </summary>
        public static string BUB()
        {
            return bpoo[7490] ?? bpop(7490, 224516, 9);
        }
        public static string BUb()
        {
            return bpoo[7491] ?? bpop(7491, 224525, 19);
        }
        public static string BUC()
        {
            return bpoo[7492] ?? bpop(7492, 224544, 14);
        }
        public static string BUc()
        {
            return bpoo[7493] ?? bpop(7493, 224558, 15);
        }
        public static string BUD()
        {
            return bpoo[7494] ?? bpop(7494, 224573, 21);
        }
        public static string BUd()
        {
            return bpoo[7495] ?? bpop(7495, 224594, 15);
        }
        public static string BUE()
        {
            return bpoo[7496] ?? bpop(7496, 224609, 11);
        }
        public static string BUe()
        {
            return bpoo[7497] ?? bpop(7497, 224620, 17);
        }
        public static string BUF()
        {
            return bpoo[7498] ?? bpop(7498, 224637, 19);
        }
        public static string BUf()
        {
            return bpoo[7499] ?? bpop(7499, 224656, 21);
        }
        public static string BUG()
        {
            return bpoo[7500] ?? bpop(7500, 224677, 15);
        }
        public static string BUg()
        {
            return bpoo[7501] ?? bpop(7501, 224692, 17);
        }
        public static string BUH()
        {
            return bpoo[7502] ?? bpop(7502, 224709, 22);
        }
        /// <summary>
        /// BUh has length 7, so BUI starts at 224731 + 7 = 224738.
        /// </summary>
        public static string BUh()
        {
            return bpoo[7503] ?? bpop(7503, 224731, 7);
        }
        /// <summary>
        /// 224738 + 11 = 224749, which is BUi's start.
        /// </summary>
        public static string BUI()
        {
            return bpoo[7504] ?? bpop(7504, 224738, 11);
        }
        /// <summary>
        /// BUi is the last getter, with slot 7505, start 224749 and length 19. The chain therefore
        /// ends at 224749 + 19 = 224768.
        /// </summary>
        public static string BUi()
        {
            return bpoo[7505] ?? bpop(7505, 224749, 19);
        }
    }
}
