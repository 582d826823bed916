/*
 * Answers permission and menu questions about forms from two tables that are built once, during
 * the type's static initialization, without touching a database. Map gives each form key a name, a
 * menu group and a live flag. NameOf, GroupOf, IsLive and Knows are single lookups in Map. When
 * the key is absent they return the key itself, the fallback group, false and false. Aliases maps
 * child keys to a parent key, and CanonicalOf resolves through it in one step. EquivalentNames
 * combines CanonicalOf with a full scan of Aliases to collect a parent and all its children.
 */
using System.Collections.Frozen;

namespace TeldaLio.Web.Services.Settings;

/// <summary>
/// فهرست ایستای فرم‌ها برای مجوزِ نقش، بدونِ دسترسی به DB.
/// هر کلید به نامِ نمایشی، گروهِ منو و زنده‌بودنِ فرم نگاشت می‌شود. ورودی‌های IsLive=false
/// نام‌گذاری شده‌اند ولی هنوز دادهٔ واقعی ندارند («به‌زودی»).
/// </summary>
public static class FormCatalog
{
    /// <summary>The main menu's form name: what a system administrator is given as allowed.</summary>
    public const string MainMenu = "FrmMainMenu";

    /// <summary>
    /// Holds thirteen group values. The first twelve are the same calls that Map uses as its group
    /// argument, and every group in Map comes from one of those twelve. The last entry,
    /// daa.hnb.aNv(), is the same call GroupOf returns when a form is missing from Map, so an
    /// unknown form reports the group listed last here. No Map entry uses that last value as its
    /// group. Nothing in this class reads the array, so its order matters only to code that uses it
    /// elsewhere.
    /// </summary>
    public static readonly string[] GroupOrder =
    [
        daa.hnb.aNW(),
        daa.hnb.aNw(),
        daa.hnb.aNX(),
        daa.hnb.aNx(),
        daa.hnb.aNY(),
        daa.hnb.aNy(),
        daa.hnb.aNZ(),
        daa.hnb.aNz(),
        daa.hnb.anA(),
        daa.hnb.ana(),
        daa.hnb.anB(),
        daa.hnb.anb(),
        daa.hnb.aNv()
    ];

    /// <summary>
    /// Each value is built as (name, group, live flag), matching the Name, Group and IsLive members
    /// that NameOf, GroupOf and IsLive read. The initializer assigns through the indexer, so a
    /// repeated key replaces the earlier entry instead of throwing. The build dictionary uses the
    /// default comparer, but ToFrozenDictionary rebuilds it with OrdinalIgnoreCase. As a result,
    /// lookups whose keys differ only in letter case reach the same entry. Names can repeat: anx
    /// and anC share the name daa.hnb.anc(), and Aliases pairs them, so a tab and its parent show
    /// the same text. Some entries, such as aPF, use a group value as their own name.
    /// </summary>
    private static readonly FrozenDictionary<string, FormInfo> Map =
        new Dictionary<string, FormInfo>
        {
            [daa.hnb.anC()] = new(daa.hnb.anc(), daa.hnb.aNy(), true),
            [daa.hnb.anD()] = new(daa.hnb.@and(), daa.hnb.aNy(), true),
            [daa.hnb.anE()] = new(daa.hnb.ane(), daa.hnb.aNy(), true),
            [daa.hnb.anF()] = new(daa.hnb.anf(), daa.hnb.aNy(), true),
            [daa.hnb.anG()] = new(daa.hnb.ang(), daa.hnb.aNy(), true),
            [daa.hnb.jy()] = new(daa.hnb.anH(), daa.hnb.aNy(), true),
            [daa.hnb.jZ()] = new(daa.hnb.anh(), daa.hnb.aNy(), true),
            [daa.hnb.anI()] = new(daa.hnb.ani(), daa.hnb.aNZ(), false),
            [daa.hnb.anJ()] = new(daa.hnb.anj(), daa.hnb.aNZ(), true),
            [daa.hnb.anK()] = new(daa.hnb.ank(), daa.hnb.aNy(), true),
            [daa.hnb.anL()] = new(daa.hnb.anl(), daa.hnb.aNy(), true),
            [daa.hnb.anM()] = new(daa.hnb.anm(), daa.hnb.aNy(), true),
            [daa.hnb.anN()] = new(daa.hnb.ann(), daa.hnb.aNX(), true),
            [daa.hnb.anO()] = new(daa.hnb.ano(), daa.hnb.aNy(), false),
            [daa.hnb.anP()] = new(daa.hnb.anp(), daa.hnb.aNy(), false),
            [daa.hnb.anQ()] = new(daa.hnb.EE(), daa.hnb.aNy(), true),
            [daa.hnb.anq()] = new(daa.hnb.anR(), daa.hnb.aNy(), false),
            [daa.hnb.anr()] = new(daa.hnb.anS(), daa.hnb.aNy(), false),
            [daa.hnb.ans()] = new(daa.hnb.anT(), daa.hnb.aNy(), false),
            [daa.hnb.ant()] = new(daa.hnb.anU(), daa.hnb.aNy(), false),
            [daa.hnb.anu()] = new(daa.hnb.anV(), daa.hnb.aNy(), false),
            [daa.hnb.anv()] = new(daa.hnb.anW(), daa.hnb.aNy(), false),
            [daa.hnb.anw()] = new(daa.hnb.anX(), daa.hnb.aNy(), false),
            [daa.hnb.anx()] = new(daa.hnb.anc(), daa.hnb.aNy(), true),
            [daa.hnb.anY()] = new(daa.hnb.any(), daa.hnb.anB(), true),
            [daa.hnb.anZ()] = new(daa.hnb.anz(), daa.hnb.anb(), false),
            [daa.hnb.aOA()] = new(daa.hnb.aOa(), daa.hnb.aNy(), false),
            [daa.hnb.aOB()] = new(daa.hnb.aOb(), daa.hnb.anb(), false),
            [daa.hnb.aOC()] = new(daa.hnb.aOc(), daa.hnb.anB(), false),
            [daa.hnb.aOD()] = new(daa.hnb.aOd(), daa.hnb.anb(), false),
            [daa.hnb.aOE()] = new(daa.hnb.aOe(), daa.hnb.anb(), false),
            [daa.hnb.aOF()] = new(daa.hnb.aOf(), daa.hnb.anb(), true),
            [daa.hnb.aOG()] = new(daa.hnb.aOg(), daa.hnb.anb(), true),
            [daa.hnb.aOH()] = new(daa.hnb.aOh(), daa.hnb.anb(), false),
            [daa.hnb.aOI()] = new(daa.hnb.aOi(), daa.hnb.aNz(), true),
            [daa.hnb.aOJ()] = new(daa.hnb.aOj(), daa.hnb.aNy(), false),
            [daa.hnb.aOK()] = new(daa.hnb.aOk(), daa.hnb.aNy(), false),
            [daa.hnb.aOL()] = new(daa.hnb.adK(), daa.hnb.aNW(), false),
            [daa.hnb.aOl()] = new(daa.hnb.aOM(), daa.hnb.anb(), true),
            [daa.hnb.aOm()] = new(daa.hnb.aON(), daa.hnb.anb(), false),
            [daa.hnb.aOn()] = new(daa.hnb.aOO(), daa.hnb.aNy(), false),
            [daa.hnb.aOo()] = new(daa.hnb.@and(), daa.hnb.aNy(), true),
            [daa.hnb.aOP()] = new(daa.hnb.ane(), daa.hnb.aNy(), true),
            [daa.hnb.aOp()] = new(daa.hnb.aOQ(), daa.hnb.aNy(), false),
            [daa.hnb.aOq()] = new(daa.hnb.aOR(), daa.hnb.anb(), false),
            [daa.hnb.aOr()] = new(daa.hnb.aOS(), daa.hnb.anB(), true),
            [daa.hnb.aOs()] = new(daa.hnb.aOT(), daa.hnb.anB(), false),
            [daa.hnb.aOt()] = new(daa.hnb.aOU(), daa.hnb.anb(), false),
            [daa.hnb.aOu()] = new(daa.hnb.aOV(), daa.hnb.anb(), false),
            [daa.hnb.aOv()] = new(daa.hnb.aOW(), daa.hnb.anb(), false),
            [daa.hnb.aOw()] = new(daa.hnb.aOX(), daa.hnb.anb(), true),
            [daa.hnb.aOx()] = new(daa.hnb.aOY(), daa.hnb.aNZ(), false),
            [daa.hnb.aOy()] = new(daa.hnb.aOZ(), daa.hnb.aNw(), false),
            [daa.hnb.aOz()] = new(daa.hnb.aoA(), daa.hnb.anb(), false),
            [daa.hnb.aoa()] = new(daa.hnb.zM(), daa.hnb.anb(), false),
            [daa.hnb.aoB()] = new(daa.hnb.aob(), daa.hnb.anb(), false),
            [daa.hnb.aoC()] = new(daa.hnb.aoc(), daa.hnb.aNW(), false),
            [daa.hnb.aoD()] = new(daa.hnb.aod(), daa.hnb.anb(), false),
            [daa.hnb.aoE()] = new(daa.hnb.aoe(), daa.hnb.anb(), false),
            [daa.hnb.aoF()] = new(daa.hnb.aof(), daa.hnb.aNy(), false),
            [daa.hnb.aoG()] = new(daa.hnb.aog(), daa.hnb.aNw(), false),
            [daa.hnb.aoH()] = new(daa.hnb.aoh(), daa.hnb.aNw(), true),
            [daa.hnb.aoI()] = new(daa.hnb.aoi(), daa.hnb.aNw(), true),
            [daa.hnb.aoJ()] = new(daa.hnb.aoj(), daa.hnb.aNZ(), true),
            [daa.hnb.aoK()] = new(daa.hnb.aok(), daa.hnb.aNy(), true),
            [daa.hnb.aoL()] = new(daa.hnb.aol(), daa.hnb.aNy(), false),
            [daa.hnb.aoM()] = new(daa.hnb.aom(), daa.hnb.anB(), false),
            [daa.hnb.aoN()] = new(daa.hnb.aon(), daa.hnb.aNW(), false),
            [daa.hnb.aoO()] = new(daa.hnb.aoo(), daa.hnb.aNW(), true),
            [daa.hnb.aoP()] = new(daa.hnb.aop(), daa.hnb.aNW(), false),
            [daa.hnb.aoQ()] = new(daa.hnb.aoq(), daa.hnb.anB(), false),
            [daa.hnb.aoR()] = new(daa.hnb.aor(), daa.hnb.aNw(), false),
            [daa.hnb.aoS()] = new(daa.hnb.aos(), daa.hnb.aNz(), true),
            [daa.hnb.aoT()] = new(daa.hnb.aot(), daa.hnb.aNz(), true),
            [daa.hnb.aoU()] = new(daa.hnb.aou(), daa.hnb.aNz(), true),
            [daa.hnb.aoV()] = new(daa.hnb.aov(), daa.hnb.aNz(), true),
            [daa.hnb.aoW()] = new(daa.hnb.aow(), daa.hnb.anA(), true),
            [daa.hnb.aoX()] = new(daa.hnb.aox(), daa.hnb.anA(), false),
            [daa.hnb.aoY()] = new(daa.hnb.aoy(), daa.hnb.anA(), false),
            [daa.hnb.aoZ()] = new(daa.hnb.aoz(), daa.hnb.anA(), false),
            [daa.hnb.aPA()] = new(daa.hnb.aPa(), daa.hnb.anA(), false),
            [daa.hnb.aPB()] = new(daa.hnb.aPb(), daa.hnb.anA(), false),
            [daa.hnb.aPC()] = new(daa.hnb.aPc(), daa.hnb.anA(), false),
            [daa.hnb.aPD()] = new(daa.hnb.aPd(), daa.hnb.anA(), false),
            [daa.hnb.aPE()] = new(daa.hnb.aPe(), daa.hnb.anA(), false),
            [daa.hnb.aPF()] = new(daa.hnb.ana(), daa.hnb.ana(), true),
            [daa.hnb.aPf()] = new(daa.hnb.aPG(), daa.hnb.anA(), false),
            [daa.hnb.aPg()] = new(daa.hnb.aPH(), daa.hnb.anA(), true),
            [daa.hnb.aPh()] = new(daa.hnb.aPI(), daa.hnb.anA(), true),
            [daa.hnb.aPi()] = new(daa.hnb.aPJ(), daa.hnb.anA(), false),
            [daa.hnb.aPj()] = new(daa.hnb.aPK(), daa.hnb.anA(), false),
            [daa.hnb.aPk()] = new(daa.hnb.aPL(), daa.hnb.anA(), false),
            [daa.hnb.aPl()] = new(daa.hnb.aPM(), daa.hnb.anA(), true),
            [daa.hnb.aPm()] = new(daa.hnb.aPN(), daa.hnb.aNz(), false),
            [daa.hnb.aPn()] = new(daa.hnb.aPO(), daa.hnb.aNz(), false),
            [daa.hnb.aPo()] = new(daa.hnb.aPP(), daa.hnb.aNz(), true),
            [daa.hnb.aPp()] = new(daa.hnb.aPQ(), daa.hnb.aNz(), false),
            [daa.hnb.aPq()] = new(daa.hnb.aPR(), daa.hnb.aNz(), false),
            [daa.hnb.aPr()] = new(daa.hnb.KP(), daa.hnb.aNz(), true),
            [daa.hnb.aPS()] = new(daa.hnb.aPs(), daa.hnb.aNz(), false),
            [daa.hnb.aPT()] = new(daa.hnb.aPt(), daa.hnb.aNz(), false),
            [daa.hnb.aPU()] = new(daa.hnb.aPu(), daa.hnb.aNz(), false),
            [daa.hnb.aPV()] = new(daa.hnb.anf(), daa.hnb.aNy(), true),
            [daa.hnb.aPv()] = new(daa.hnb.aPW(), daa.hnb.aNy(), false),
            [daa.hnb.aPw()] = new(daa.hnb.aPX(), daa.hnb.aNy(), false),
            [daa.hnb.aPx()] = new(daa.hnb.aPY(), daa.hnb.aNW(), true),
            [daa.hnb.aPy()] = new(daa.hnb.aPZ(), daa.hnb.aNy(), false),
            [daa.hnb.aPz()] = new(daa.hnb.apA(), daa.hnb.aNY(), true),
            [daa.hnb.apa()] = new(daa.hnb.apB(), daa.hnb.ana(), false),
            [daa.hnb.apb()] = new(daa.hnb.apC(), daa.hnb.ana(), false),
            [daa.hnb.apc()] = new(daa.hnb.apD(), daa.hnb.ana(), false),
            [daa.hnb.apd()] = new(daa.hnb.apE(), daa.hnb.aNy(), false),
            [daa.hnb.ape()] = new(daa.hnb.ang(), daa.hnb.aNy(), true),
            [daa.hnb.apF()] = new(daa.hnb.apf(), daa.hnb.aNz(), false),
            [daa.hnb.apG()] = new(daa.hnb.apg(), daa.hnb.aNz(), false),
            [daa.hnb.apH()] = new(daa.hnb.aph(), daa.hnb.aNy(), false),
            [daa.hnb.apI()] = new(daa.hnb.api(), daa.hnb.aNy(), false),
            [daa.hnb.apJ()] = new(daa.hnb.apj(), daa.hnb.anA(), true),
            [daa.hnb.apK()] = new(daa.hnb.apk(), daa.hnb.anA(), false),
            [daa.hnb.apL()] = new(daa.hnb.apl(), daa.hnb.anA(), true),
            [daa.hnb.apM()] = new(daa.hnb.apm(), daa.hnb.ana(), false),
            [daa.hnb.apN()] = new(daa.hnb.apn(), daa.hnb.ana(), false),
            [daa.hnb.apO()] = new(daa.hnb.aPu(), daa.hnb.aNz(), false),
            [daa.hnb.apo()] = new(daa.hnb.apP(), daa.hnb.anA(), false),
            [daa.hnb.app()] = new(daa.hnb.zm(), daa.hnb.aNw(), true),
            [daa.hnb.apQ()] = new(daa.hnb.apq(), daa.hnb.aNy(), false),
            [daa.hnb.apR()] = new(daa.hnb.apr(), daa.hnb.aNy(), false),
            [daa.hnb.apS()] = new(daa.hnb.aps(), daa.hnb.anB(), false),
            [daa.hnb.apT()] = new(daa.hnb.apt(), daa.hnb.anA(), false),
            [daa.hnb.apU()] = new(daa.hnb.apu(), daa.hnb.anA(), false),
            [daa.hnb.apV()] = new(daa.hnb.apv(), daa.hnb.anb(), false),
            [daa.hnb.apW()] = new(daa.hnb.apw(), daa.hnb.anb(), false),
            [daa.hnb.apX()] = new(daa.hnb.apx(), daa.hnb.anb(), false),
            [daa.hnb.apY()] = new(daa.hnb.apy(), daa.hnb.aNZ(), false),
            [daa.hnb.apZ()] = new(daa.hnb.apz(), daa.hnb.anA(), true),
            [daa.hnb.aQA()] = new(daa.hnb.aQa(), daa.hnb.anA(), true),
            [daa.hnb.aQB()] = new(daa.hnb.aQb(), daa.hnb.aNy(), false),
            [daa.hnb.aQC()] = new(daa.hnb.aQc(), daa.hnb.aNy(), false),
            [daa.hnb.aQD()] = new(daa.hnb.aQd(), daa.hnb.aNy(), false),
            [daa.hnb.aQE()] = new(daa.hnb.aQe(), daa.hnb.aNy(), false),
            [daa.hnb.aQF()] = new(daa.hnb.aQf(), daa.hnb.aNz(), false),
            [daa.hnb.aQG()] = new(daa.hnb.aQg(), daa.hnb.aNz(), false),
            [daa.hnb.aQH()] = new(daa.hnb.aQh(), daa.hnb.aNZ(), false),
            [daa.hnb.aQI()] = new(daa.hnb.aQi(), daa.hnb.aNX(), true),
            [daa.hnb.aQJ()] = new(daa.hnb.aQj(), daa.hnb.aNX(), false),
            [daa.hnb.aQK()] = new(daa.hnb.aQk(), daa.hnb.anb(), false),
            [daa.hnb.aQL()] = new(daa.hnb.aQl(), daa.hnb.aNX(), true),
            [daa.hnb.aQM()] = new(daa.hnb.aQm(), daa.hnb.aNW(), false),
            [daa.hnb.aQN()] = new(daa.hnb.aQn(), daa.hnb.aNW(), false),
            [daa.hnb.aQO()] = new(daa.hnb.aQo(), daa.hnb.aNW(), false),
            [daa.hnb.aQP()] = new(daa.hnb.aQp(), daa.hnb.aNy(), false),
            [daa.hnb.aQQ()] = new(daa.hnb.aQq(), daa.hnb.aNw(), false),
            [daa.hnb.aQR()] = new(daa.hnb.aQr(), daa.hnb.aNw(), false),
            [daa.hnb.aQS()] = new(daa.hnb.aQs(), daa.hnb.aNX(), true),
            [daa.hnb.aQT()] = new(daa.hnb.aQt(), daa.hnb.anb(), true),
            [daa.hnb.aQU()] = new(daa.hnb.aQu(), daa.hnb.aNX(), true),
            [daa.hnb.aQV()] = new(daa.hnb.aQv(), daa.hnb.aNX(), false),
            [daa.hnb.aQW()] = new(daa.hnb.aNX(), daa.hnb.aNX(), false),
            [daa.hnb.aQw()] = new(daa.hnb.aQX(), daa.hnb.aNW(), false),
            [daa.hnb.aQx()] = new(daa.hnb.aQY(), daa.hnb.anA(), false),
            [daa.hnb.aQy()] = new(daa.hnb.aQZ(), daa.hnb.anA(), false),
            [daa.hnb.aQz()] = new(daa.hnb.aqA(), daa.hnb.aNY(), false),
            [daa.hnb.aqa()] = new(daa.hnb.aqB(), daa.hnb.aNz(), true),
            [daa.hnb.aqb()] = new(daa.hnb.aqC(), daa.hnb.aNz(), true),
            [daa.hnb.aqc()] = new(daa.hnb.aqD(), daa.hnb.aNz(), false),
            [daa.hnb.aqd()] = new(daa.hnb.aqE(), daa.hnb.aNz(), false),
            [daa.hnb.aqe()] = new(daa.hnb.aqF(), daa.hnb.aNz(), true),
            [daa.hnb.aqf()] = new(daa.hnb.aqG(), daa.hnb.aNz(), false),
            [daa.hnb.aqg()] = new(daa.hnb.aqH(), daa.hnb.aNz(), true),
            [daa.hnb.aqh()] = new(daa.hnb.aqI(), daa.hnb.aNW(), false),
            [daa.hnb.aqi()] = new(daa.hnb.aqJ(), daa.hnb.aNw(), true),
            [daa.hnb.aqj()] = new(daa.hnb.aqK(), daa.hnb.aNW(), true),
            [daa.hnb.aqk()] = new(daa.hnb.aqL(), daa.hnb.aNW(), false),
            [daa.hnb.aql()] = new(daa.hnb.aqM(), daa.hnb.aNw(), false),
            [daa.hnb.aqm()] = new(daa.hnb.aqN(), daa.hnb.aNW(), false),
            [daa.hnb.aqn()] = new(daa.hnb.aqO(), daa.hnb.aNW(), true),
            [daa.hnb.aqo()] = new(daa.hnb.aqP(), daa.hnb.aNW(), false),
            [daa.hnb.aqp()] = new(daa.hnb.aqQ(), daa.hnb.ana(), false),
            [daa.hnb.aqq()] = new(daa.hnb.aqR(), daa.hnb.anb(), false),
            [daa.hnb.aqr()] = new(daa.hnb.aqS(), daa.hnb.anb(), false),
            [daa.hnb.aqs()] = new(daa.hnb.aqT(), daa.hnb.anb(), false),
            [daa.hnb.aqt()] = new(daa.hnb.aqU(), daa.hnb.anb(), false),
            [daa.hnb.aqu()] = new(daa.hnb.aqV(), daa.hnb.anb(), true),
            [daa.hnb.aqv()] = new(daa.hnb.anj(), daa.hnb.aNZ(), true),
            [daa.hnb.aqW()] = new(daa.hnb.aqw(), daa.hnb.aNz(), false),
            [daa.hnb.aqX()] = new(daa.hnb.aqx(), daa.hnb.aNz(), true),
            [daa.hnb.aqY()] = new(daa.hnb.aqy(), daa.hnb.anb(), false),
            [daa.hnb.aqZ()] = new(daa.hnb.aqz(), daa.hnb.anb(), false),
            [daa.hnb.aRA()] = new(daa.hnb.anl(), daa.hnb.aNy(), false),
            [daa.hnb.aRa()] = new(daa.hnb.aRB(), daa.hnb.aNW(), false),
            [daa.hnb.aRb()] = new(daa.hnb.aRC(), daa.hnb.anb(), true),
            [daa.hnb.aRc()] = new(daa.hnb.aRD(), daa.hnb.anb(), true),
            [daa.hnb.aRd()] = new(daa.hnb.aRE(), daa.hnb.anb(), true),
            [daa.hnb.aRe()] = new(daa.hnb.aRF(), daa.hnb.anb(), true),
            [daa.hnb.aRf()] = new(daa.hnb.aRG(), daa.hnb.aNW(), false),
            [daa.hnb.aRg()] = new(daa.hnb.anB(), daa.hnb.anB(), false),
            [daa.hnb.aRH()] = new(daa.hnb.aRh(), daa.hnb.aNZ(), false),
            [daa.hnb.aRI()] = new(daa.hnb.aRi(), daa.hnb.aNZ(), false),
            [daa.hnb.aRJ()] = new(daa.hnb.aRj(), daa.hnb.aNZ(), false),
            [daa.hnb.aRK()] = new(daa.hnb.aRk(), daa.hnb.aNZ(), false),
            [daa.hnb.aRL()] = new(daa.hnb.aRl(), daa.hnb.anA(), false),
            [daa.hnb.aRM()] = new(daa.hnb.aRm(), daa.hnb.aNZ(), false),
            [daa.hnb.aRN()] = new(daa.hnb.aRn(), daa.hnb.aNZ(), false),
            [daa.hnb.aRO()] = new(daa.hnb.aRo(), daa.hnb.aNZ(), false),
            [daa.hnb.aRP()] = new(daa.hnb.aRp(), daa.hnb.aNZ(), false),
            [daa.hnb.aRQ()] = new(daa.hnb.aRq(), daa.hnb.aNZ(), false),
            [daa.hnb.aRR()] = new(daa.hnb.aRr(), daa.hnb.aNZ(), false),
            [daa.hnb.aRS()] = new(daa.hnb.aRs(), daa.hnb.aNZ(), false),
            [daa.hnb.aRT()] = new(daa.hnb.aRt(), daa.hnb.aNZ(), false),
            [daa.hnb.aRU()] = new(daa.hnb.aRu(), daa.hnb.aNz(), false),
            [daa.hnb.aRV()] = new(daa.hnb.aRv(), daa.hnb.aNz(), false),
            [daa.hnb.aRW()] = new(daa.hnb.aRw(), daa.hnb.aNz(), false),
            [daa.hnb.aRX()] = new(daa.hnb.aRx(), daa.hnb.aNz(), false),
            [daa.hnb.aRY()] = new(daa.hnb.aRy(), daa.hnb.aNz(), false),
            [daa.hnb.aRZ()] = new(daa.hnb.aRz(), daa.hnb.aNZ(), false),
            [daa.hnb.arA()] = new(daa.hnb.ara(), daa.hnb.aNZ(), false),
            [daa.hnb.arB()] = new(daa.hnb.arb(), daa.hnb.aNZ(), false),
            [daa.hnb.arC()] = new(daa.hnb.arc(), daa.hnb.aNZ(), false),
            [daa.hnb.arD()] = new(daa.hnb.ard(), daa.hnb.aNZ(), false),
            [daa.hnb.arE()] = new(daa.hnb.are(), daa.hnb.aNZ(), false),
            [daa.hnb.arF()] = new(daa.hnb.arf(), daa.hnb.aNZ(), false),
            [daa.hnb.arG()] = new(daa.hnb.arg(), daa.hnb.aNZ(), false),
            [daa.hnb.arH()] = new(daa.hnb.arh(), daa.hnb.anA(), false),
            [daa.hnb.arI()] = new(daa.hnb.ari(), daa.hnb.anA(), false),
            [daa.hnb.arJ()] = new(daa.hnb.arj(), daa.hnb.anA(), false),
            [daa.hnb.arK()] = new(daa.hnb.ark(), daa.hnb.anA(), false),
            [daa.hnb.arL()] = new(daa.hnb.arl(), daa.hnb.anA(), false),
            [daa.hnb.arM()] = new(daa.hnb.arm(), daa.hnb.aNZ(), false),
            [daa.hnb.arN()] = new(daa.hnb.arn(), daa.hnb.ana(), false),
            [daa.hnb.arO()] = new(daa.hnb.aro(), daa.hnb.ana(), false),
            [daa.hnb.arP()] = new(daa.hnb.arp(), daa.hnb.ana(), false),
            [daa.hnb.arQ()] = new(daa.hnb.arq(), daa.hnb.aNZ(), false),
            [daa.hnb.arR()] = new(daa.hnb.arr(), daa.hnb.aNZ(), false),
            [daa.hnb.arS()] = new(daa.hnb.ars(), daa.hnb.aNZ(), false),
            [daa.hnb.arT()] = new(daa.hnb.art(), daa.hnb.anA(), false),
            [daa.hnb.arU()] = new(daa.hnb.aru(), daa.hnb.aNZ(), false),
            [daa.hnb.arV()] = new(daa.hnb.arv(), daa.hnb.ana(), false),
            [daa.hnb.arW()] = new(daa.hnb.arw(), daa.hnb.ana(), false),
            [daa.hnb.arX()] = new(daa.hnb.arx(), daa.hnb.ana(), false),
            [daa.hnb.arY()] = new(daa.hnb.ary(), daa.hnb.ana(), false),
            [daa.hnb.arZ()] = new(daa.hnb.arw(), daa.hnb.ana(), false),
            [daa.hnb.arz()] = new(daa.hnb.aSA(), daa.hnb.aNZ(), false),
            [daa.hnb.aSa()] = new(daa.hnb.aSB(), daa.hnb.anA(), false),
            [daa.hnb.aSb()] = new(daa.hnb.ann(), daa.hnb.aNX(), true),
            [daa.hnb.aSC()] = new(daa.hnb.aOd(), daa.hnb.aNx(), true),
            [daa.hnb.aSc()] = new(daa.hnb.aQk(), daa.hnb.aNx(), false),
            [daa.hnb.aSD()] = new(daa.hnb.aSd(), daa.hnb.aNx(), true),
            [daa.hnb.aSE()] = new(daa.hnb.aod(), daa.hnb.aNx(), true),
            [daa.hnb.aSe()] = new(daa.hnb.aoe(), daa.hnb.aNx(), true),
            [daa.hnb.aSF()] = new(daa.hnb.aSf(), daa.hnb.aNx(), false),
            [daa.hnb.aSG()] = new(daa.hnb.aSg(), daa.hnb.aNx(), false),
            [daa.hnb.aSH()] = new(daa.hnb.aoh(), daa.hnb.aNw(), true),
            [daa.hnb.aSh()] = new(daa.hnb.aoi(), daa.hnb.aNw(), true),
            [daa.hnb.aSI()] = new(daa.hnb.aSi(), daa.hnb.aNw(), true),
            [daa.hnb.aSJ()] = new(daa.hnb.aSj(), daa.hnb.aNx(), true),
            [daa.hnb.aSK()] = new(daa.hnb.aSk(), daa.hnb.aNx(), false),
            [daa.hnb.aSL()] = new(daa.hnb.aSl(), daa.hnb.aNx(), false),
            [daa.hnb.aSM()] = new(daa.hnb.aoo(), daa.hnb.aNW(), false),
            [daa.hnb.aSm()] = new(daa.hnb.aSN(), daa.hnb.aNW(), false),
            [daa.hnb.aSn()] = new(daa.hnb.aSO(), daa.hnb.aNW(), false),
            [daa.hnb.aSo()] = new(daa.hnb.aSP(), daa.hnb.aNW(), false),
            [daa.hnb.aSp()] = new(daa.hnb.aSQ(), daa.hnb.anA(), false),
            [daa.hnb.aSq()] = new(daa.hnb.aSR(), daa.hnb.aNW(), true),
            [daa.hnb.aSr()] = new(daa.hnb.aSS(), daa.hnb.aNw(), false),
            [daa.hnb.aSs()] = new(daa.hnb.apA(), daa.hnb.aNY(), true),
            [daa.hnb.aST()] = new(daa.hnb.aSt(), daa.hnb.anA(), false),
            [daa.hnb.aSU()] = new(daa.hnb.aSu(), daa.hnb.aNw(), false),
            [daa.hnb.aSV()] = new(daa.hnb.zm(), daa.hnb.aNw(), false),
            [daa.hnb.aSv()] = new(daa.hnb.aSW(), daa.hnb.aNw(), true),
            [daa.hnb.aSw()] = new(daa.hnb.aSX(), daa.hnb.aNx(), false),
            [daa.hnb.aSx()] = new(daa.hnb.aSY(), daa.hnb.anA(), false),
            [daa.hnb.aSy()] = new(daa.hnb.aqU(), daa.hnb.aNx(), true),
            [daa.hnb.aSZ()] = new(daa.hnb.aSz(), daa.hnb.aNx(), false),
            [daa.hnb.asA()] = new(daa.hnb.asa(), daa.hnb.aNx(), false),
            [daa.hnb.asB()] = new(daa.hnb.asb(), daa.hnb.aNx(), true),
            [daa.hnb.asC()] = new(daa.hnb.asc(), daa.hnb.aNx(), true),
            [daa.hnb.asD()] = new(daa.hnb.aqA(), daa.hnb.aNY(), true),
            [daa.hnb.asd()] = new(daa.hnb.asE(), daa.hnb.aNY(), false),
            [daa.hnb.ase()] = new(daa.hnb.asF(), daa.hnb.aNY(), false),
            [daa.hnb.asf()] = new(daa.hnb.asG(), daa.hnb.aNY(), false),
            [daa.hnb.asg()] = new(daa.hnb.asH(), daa.hnb.aNY(), true),
            [daa.hnb.ash()] = new(daa.hnb.asI(), daa.hnb.aNY(), true),
            [daa.hnb.asi()] = new(daa.hnb.asJ(), daa.hnb.aNY(), true),
            [daa.hnb.asj()] = new(daa.hnb.asK(), daa.hnb.aNY(), true),
            [daa.hnb.ask()] = new(daa.hnb.asL(), daa.hnb.aNY(), true),
            [daa.hnb.asl()] = new(daa.hnb.aNX(), daa.hnb.aNX(), true),
            [daa.hnb.asM()] = new(daa.hnb.asm(), daa.hnb.aNW(), true),
            [daa.hnb.asN()] = new(daa.hnb.asn(), daa.hnb.aNW(), false),
            [daa.hnb.asO()] = new(daa.hnb.aso(), daa.hnb.aNw(), true),
            [daa.hnb.asP()] = new(daa.hnb.aqO(), daa.hnb.aNW(), true),
            [daa.hnb.asp()] = new(daa.hnb.asQ(), daa.hnb.aNW(), false),
            [daa.hnb.asq()] = new(daa.hnb.asR(), daa.hnb.aNx(), true),
            [daa.hnb.asr()] = new(daa.hnb.asS(), daa.hnb.aNx(), false),
            [daa.hnb.ass()] = new(daa.hnb.asT(), daa.hnb.aNx(), false),
            [daa.hnb.ast()] = new(daa.hnb.asU(), daa.hnb.aNx(), true),
            [daa.hnb.asu()] = new(daa.hnb.asV(), daa.hnb.aNx(), false),
            [daa.hnb.asv()] = new(daa.hnb.asW(), daa.hnb.aNx(), false),
            [daa.hnb.asw()] = new(daa.hnb.aqV(), daa.hnb.aNx(), true),
            [daa.hnb.asX()] = new(daa.hnb.asx(), daa.hnb.anb(), true),
            [daa.hnb.asY()] = new(daa.hnb.asy(), daa.hnb.aNy(), false),
            [daa.hnb.asZ()] = new(daa.hnb.asz(), daa.hnb.aNW(), false),
            [daa.hnb.aTA()] = new(daa.hnb.aON(), daa.hnb.anb(), true),
            [daa.hnb.aTa()] = new(daa.hnb.apx(), daa.hnb.anb(), true),
            [daa.hnb.aTB()] = new(daa.hnb.aTb(), daa.hnb.anb(), true),
            [daa.hnb.aTC()] = new(daa.hnb.aqz(), daa.hnb.anb(), true),
            [daa.hnb.aTc()] = new(daa.hnb.adQ(), daa.hnb.aNW(), true),
            [daa.hnb.aTD()] = new(daa.hnb.aTd(), daa.hnb.aNW(), true),
            [daa.hnb.aTE()] = new(daa.hnb.aTe(), daa.hnb.aNW(), false)
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a child (tab) key to its parent key in fifteen entries. Every key and every value here
    /// is also a key of Map, so CanonicalOf on a known form returns a known form. A parent can have
    /// several children: asl is the target of four entries, aQU, aQL, aQI and aQS. CanonicalOf
    /// looks up only once and does not follow chains, so a parent must not itself appear as an
    /// alias key, or callers would receive an intermediate form rather than the final parent.
    /// Unlike Map, the build dictionary here already ignores case.
    /// </summary>
    private static readonly FrozenDictionary<string, string> Aliases =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [daa.hnb.anN()] = daa.hnb.aSb(),
            [daa.hnb.aQU()] = daa.hnb.asl(),
            [daa.hnb.aQL()] = daa.hnb.asl(),
            [daa.hnb.aQI()] = daa.hnb.asl(),
            [daa.hnb.aQS()] = daa.hnb.asl(),
            [daa.hnb.anx()] = daa.hnb.anC(),
            [daa.hnb.aOo()] = daa.hnb.anD(),
            [daa.hnb.ape()] = daa.hnb.anG(),
            [daa.hnb.aqv()] = daa.hnb.anJ(),
            [daa.hnb.aOP()] = daa.hnb.anE(),
            [daa.hnb.aqn()] = daa.hnb.asP(),
            [daa.hnb.aoI()] = daa.hnb.aSh(),
            [daa.hnb.aPV()] = daa.hnb.anF(),
            [daa.hnb.aoH()] = daa.hnb.aSH(),
            [daa.hnb.aPz()] = daa.hnb.aSs()
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>نام فارسی فرم؛ برای کلیدِ ناشناخته خودِ کلید.</summary>
    public static string NameOf(string formName) =>
        Map.TryGetValue(formName, out var info) ? info.Name : formName;

    /// <summary>گروهِ منوِ فرم؛ برای کلیدِ ناشناخته گروهِ پیش‌فرض.</summary>
    public static string GroupOf(string formName) =>
        Map.TryGetValue(formName, out var info) ? info.Group : daa.hnb.aNv();

    /// <summary>فرمِ شناخته‌شده‌ای که به داده‌ای واقعی وصل است؛ در غیر این صورت «به‌زودی».</summary>
    public static bool IsLive(string formName) =>
        Map.TryGetValue(formName, out var info) && info.IsLive;

    /// <summary>
    /// فرمِ شناخته‌شده — در فهرستِ ایستا (واقعی یا «به‌زودی»).
    /// </summary>
    public static bool Knows(string formName) => Map.ContainsKey(formName);

    /// <summary>
    /// همهٔ فرم‌های شناخته‌شده با نام، گروه و وضعیتشان.
    /// </summary>
    public static IReadOnlyDictionary<string, FormInfo> All => Map;

    /// <summary>
    /// فرزند (تب) به والدی که منو همان قابلیت را زیر آن نام برده نگاشت می‌شود؛
    /// برای کلیدی که نام مستعار نیست، خودِ کلید.
    /// </summary>
    public static string CanonicalOf(string formName) =>
        Aliases.TryGetValue(formName, out var canonical) ? canonical : formName;

    /// <summary>آیا فرم فرزند (تب) است و معادل والد دارد؟</summary>
    public static bool IsAlias(string formName) => Aliases.ContainsKey(formName);

    /// <summary>
    /// همهٔ کلیدهایی که به همان فرمِ والد می‌رسند: اول والد، سپس فرزندانش و در پایان خودِ کلید اگر هنوز نیامده باشد.
    /// </summary>
    public static IReadOnlyList<string> EquivalentNames(string formName)
    {
        // The canonical name leads the result. For a child key CanonicalOf returns its parent, for
        // a parent it returns the key unchanged, and it does the same for any key absent from
        // Aliases, including one that Map does not know. For example,
        // EquivalentNames(daa.hnb.aQL()) starts from asl, and so does
        // EquivalentNames(daa.hnb.asl()). The two calls therefore return the same collection of
        // names.
        var canonical = CanonicalOf(formName);
        // The capacity of four is only a starting size. A parent with more children, such as asl
        // with four alias entries pointing at it, simply makes the list grow beyond it. The
        // canonical name is placed first before any scanning, so the result is never empty. When
        // there are no children, that first name is the whole result.
        var names = new List<string>(4) { canonical };
        // Aliases maps only child to parent, with no reverse index, so finding the children of a
        // parent means scanning every pair. Each call compares against all fifteen entries.
        // Children are appended in the order Aliases enumerates its pairs, not grouped or sorted
        // in any other way. For asl, the scan collects the keys of the four entries aimed at it,
        // after asl itself.
        foreach (var pair in Aliases)
        {
            // Both tests ignore case, like the comparers of Map and Aliases. A stored parent that
            // differs from canonical only in letter case still counts as a match. A key already in
            // the list, in any letter case, is skipped, so a child is never listed twice even if
            // the same name reaches the loop more than once.
            if (string.Equals(pair.Value, canonical, StringComparison.OrdinalIgnoreCase) &&
                !names.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                names.Add(pair.Key);
        }

        // Contains ignores case here as well. The caller's name is appended only when no listed
        // name matches it in any letter case, so the returned list holds each name at most once
        // under case-insensitive comparison. When it is appended, it goes at the end, after the
        // canonical name and its children.
        if (!names.Contains(formName, StringComparer.OrdinalIgnoreCase))
            names.Add(formName);

        // A new list is built on every call, so one caller's result does not share storage with
        // another's. The list always starts with the canonical name. For a key that is neither an
        // alias nor the parent of any alias, the result is exactly one element: the key as passed
        // in.
        return names;
    }

    /// <summary>فرزند (تب) → والد.</summary>
    public static IEnumerable<KeyValuePair<string, string>> AliasPairs => Aliases;
}
