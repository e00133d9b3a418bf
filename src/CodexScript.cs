/*
 * Keeps a set of unlocked page ids as one comma-joined string in PlayerPrefs, holds a fixed array
 * of history pages, and draws a modal book overlay that pages through whichever of those pages are
 * unlocked, in array order. Unlocking through UnlockNew also flags the HUD book button, which
 * shows a badge and pulses until the book is next opened; opening then jumps to the last flagged
 * page. A second class builds a quit confirmation card: asking writes progress before the card
 * appears, and confirming writes it again, then calls Application.Quit unless a static switch
 * holds it back. Both overlays are built in code from HUD helpers, so HUD.I must exist before
 * CodexUI.Ensure or the card can do anything.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Sefer, the book of the towns' history. Every page has its text with its citation, and
/// unlocks when the matching thing is built or completed. Unlocked pages are kept in PlayerPrefs.
/// </summary>
public static class CodexData
{
    /// <summary>
    /// Ids are stored under this key joined by commas, so an id must not contain a comma or it
    /// would read back as two separate ids.
    /// </summary>
    const string Key = "shum_codex";
    /// <summary>
    /// Reads and parses the stored string on every call and returns a new set each time. Split on
    /// an empty string yields one empty element, which the length filter drops, so a missing key
    /// gives an empty set. Edits to the returned set are not stored unless written back, as Unlock
    /// does.
    /// </summary>
    public static HashSet<string> Unlocked() =>
        new HashSet<string>(PlayerPrefs.GetString(Key, "").Split(',').Where(x => x.Length > 0));
    /// <summary>
    /// Returns true only for an id not stored before, and then rewrites the whole string and saves
    /// at once. Example: stored "charter,shul"; Unlock("bishop") writes all three ids in set order
    /// and returns true, while Unlock("shul") returns false and writes nothing.
    /// </summary>
    public static bool Unlock(string id)
    {
        var s = Unlocked();
        // HashSet.Add is false for an id already present, which skips the write and the save.
        if (!s.Add(id)) return false;
        PlayerPrefs.SetString(Key, string.Join(",", s));
        PlayerPrefs.Save();
        return true;
    }
    /// <summary>
    /// The badge is flagged only on the first unlock of an id and only when the book UI already
    /// exists; otherwise the page is stored with no badge shown.
    /// </summary>
    public static void UnlockNew(string id) { if (Unlock(id) && CodexUI.I) CodexUI.I.MarkNew(id); }
    /// <summary>
    /// Removing the key makes Unlocked return an empty set next time. A badge already flagged on
    /// the book, and a page list built by an earlier Open, stay as they are until Open runs again.
    /// </summary>
    public static void Reset() { PlayerPrefs.DeleteKey(Key); PlayerPrefs.Save(); }

    /// <summary>
    /// One page of the book: id is the string passed to Unlock and kept in PlayerPrefs, and Show
    /// copies title, body and source into the page's three text fields.
    /// </summary>
    public class Entry
    {
        public string id, title, body, source;
    }

    /// <summary>
    /// The order of this array is the reading order in the book, because Open filters it without
    /// sorting; its Length is the total shown in the page counter, locked pages included.
    /// </summary>
    public static readonly Entry[] All =
    {
        // ---------------------------------------------------------------- Chapter 1, Speyer
        new Entry {
            id = "charter", title = "The Speyer Charter, 1084",
            body = "On 13 September 1084, Bishop Rüdiger Huzmann of Speyer gave a charter to Jews " +
                   "who came to his town, many of them from Mainz after a fire there. He wrote that he " +
                   "wished to make the village of Speyer into a city, and that by bringing in Jews he would " +
                   "raise the honor of the town a thousandfold. The charter gave them an area of their own " +
                   "surrounded by a wall, the right to trade freely and change money, their own leader to " +
                   "judge disputes among them, and land for a burial ground. In 1090 Emperor Heinrich IV " +
                   "confirmed and widened these rights.",
            source = "Source: Charter of Bishop Rüdiger, 13 Sept 1084; privilege of Heinrich IV, 1090; " +
                     "Jewish Encyclopedia, \"Speyer\"." },

        new Entry {
            id = "bishop", title = "Bishop Rüdiger Huzmann",
            body = "Rüdiger Huzmann was Bishop of Speyer from about 1075 until his death in 1090. He wanted to grow " +
                   "Speyer from a village beside its great cathedral into a market town. Inviting Jewish merchants " +
                   "and their families was part of that plan, because they brought trade with distant lands. His " +
                   "charter protected them and let them live by their own laws. It shows how, in galus, a kehillah " +
                   "often depended on the good will of a local ruler, and how carefully its leaders secured their " +
                   "rights in writing.",
            source = "Source: Charter of 1084; Jewish Encyclopedia, \"Speyer\"; Germania Sacra, bishops of Speyer." },

        new Entry {
            id = "judenhof", title = "The Judenhof",
            body = "The first Jews of 1084 settled in Altspeyer, the walled area outside the old town that the " +
                   "bishop gave them. Soon the kehillah also had its center near the cathedral, in the courtyard " +
                   "now called the Judenhof, where the shul (1104) and later the mikveh were built. Speyer, " +
                   "Worms and Mainz together formed ShUM, whose rabbis and takanos guided Ashkenaz for " +
                   "centuries. In 2021 the ShUM sites of Speyer, Worms and Mainz were named a UNESCO World " +
                   "Heritage Site.",
            source = "Source: UNESCO World Heritage, \"ShUM Sites of Speyer, Worms and Mainz\" (2021); " +
                     "\"Jewish courtyard, Speyer\"." },

        new Entry {
            id = "shul", title = "The Speyer Shul, 1104",
            body = "The shul of Speyer was dedicated in 1104, twenty years after the charter, in the heart of " +
                   "the town near the cathedral. It was a Romanesque hall of sandstone with tall round-arched " +
                   "windows, its east wall holding the aron kodesh toward Yerushalayim. Here the kehillah davened, " +
                   "learned Torah and met to decide its affairs. Parts of its walls still stand in the Judenhof " +
                   "today, among the oldest synagogue remains in Europe.",
            source = "Source: UNESCO ShUM nomination file (2020); \"Jewish courtyard, Speyer\"." },

        new Entry {
            id = "mikveh", title = "The Speyer Mikveh",
            body = "The mikveh of Speyer is one of the oldest in Europe still standing. It was built about 1110 " +
                   "to 1128, a little after this chapter, so in the game it stands for the community's future. A " +
                   "stone staircase leads about ten meters down, through a vestibule with Romanesque arches, to " +
                   "a pool of natural groundwater, as halachah requires for a mikveh. Taharas hamishpachah made " +
                   "the mikveh one of the first things every kehillah built.",
            source = "Source: UNESCO ShUM nomination file (2020); Speyer Judenhof museum; \"Jewish courtyard, " +
                     "Speyer\"." },

        new Entry {
            id = "gershom", title = "Rabbeinu Gershom's Takanos",
            body = "Rabbeinu Gershom ben Yehudah of Mainz (died c. 1028/1040), called Me'or HaGolah, the Light " +
                   "of the Exile, taught the sages of Ashkenaz. Takanos accepted in his name by the kehillos " +
                   "include: a man may not marry more than one wife; a wife may not be divorced against her will; " +
                   "one may not read another person's letter without permission; and one who returned to Judaism " +
                   "after a forced conversion must not be shamed for his past. The kehillos of ShUM later made " +
                   "takanos in the same spirit.",
            source = "Source: Rama, Shulchan Aruch Even HaEzer 1:10 and 119:6; Jewish Encyclopedia, " +
                     "\"Gershom ben Judah\"." },

        // ---------------------------------------------------------------- Chapter 2, Worms
        new Entry {
            id = "worms_shul", title = "The Worms Shul, 1034",
            body = "The shul of Worms was completed in Elul 4794, that is August or September 1034. A Hebrew " +
                   "inscription, the oldest dated Hebrew text known north of the Alps, records that Mar Yaakov " +
                   "bar David and his wife Rachel gave of their wealth to build and adorn a mikdash me'at, a " +
                   "lesser sanctuary. That first hall was badly damaged in 1096 and later replaced by the " +
                   "Romanesque synagogue of 1174 and 1175, on whose portal the 1034 stone was reset. In this " +
                   "chapter you build in the shadow of that first house of prayer, already a generation old when " +
                   "young Rashi came to learn in Worms.",
            source = "Source: Foundation inscription, Elul 4794 (1034); GDKE, Written Sources on the History " +
                     "of ShUM Sites; UNESCO World Heritage, \"ShUM Sites of Speyer, Worms and Mainz\" (2021)." },

        new Entry {
            id = "rashi", title = "Rashi of Troyes",
            body = "Rabbi Shlomo Yitzchaki, called Rashi, was born in Troyes in Champagne, traditionally in 1040, " +
                   "and died there on 29 Tammuz 4865 (13 July 1105). Around the year 1060 he left Troyes to learn " +
                   "in the yeshivos of the Rhine. In Mainz his principal teacher was Rabbi Yaakov ben Yakar, a " +
                   "disciple of Rabbeinu Gershom; after that teacher's death in 1064 he learned briefly from Rabbi " +
                   "Yitzchak ben Yehudah, then in Worms from Rabbi Yitzchak HaLevi. By about 1070 he had returned " +
                   "to Troyes, where he taught and wrote the commentaries on Chumash and Shas that still " +
                   "accompany every student of Torah. The exact years of his travel come from his own words and " +
                   "later tradition, not from a chronicle.",
            source = "Source: Encyclopedia Judaica, \"Rashi\"; Avraham Grossman, Rashi (2012); Jewish " +
                     "Encyclopedia, \"Rashi\"." },

        new Entry {
            id = "yaakov", title = "Rabbi Yaakov ben Yakar",
            body = "Rabbi Yaakov ben Yakar of Mainz, who died in 1064, was a foremost disciple of Rabbeinu " +
                   "Gershom, Me'or HaGolah, and later the head of the Mainz yeshiva. Rashi called him his " +
                   "teacher and, in one place, in words later remembered as \"the greatest of all.\" He was " +
                   "known for humility, and Rashi learned from him both Talmud and the peshat of Scripture. An " +
                   "older tradition, still repeated in some popular accounts, places this yeshiva in Worms. The " +
                   "historian Avraham Grossman showed that Yaakov's school was in Mainz, and that Rashi went to " +
                   "Worms only after his death. In this game we follow that account.",
            source = "Source: Avraham Grossman, The Early Sages of France and Rashi (2012); Encyclopedia " +
                     "Judaica, \"Rashi\"." },

        new Entry {
            id = "rashi_chapel", title = "The Rashi Tradition in Worms",
            body = "Beside the Worms synagogue stands a small study room often called the Rashi Chapel or " +
                   "Rashi Yeshiva, with a stone seat known as the Rashi Chair. These are later memorials, " +
                   "not rooms in which Rashi taught. The annex was built in 1623 and 1624, after the " +
                   "synagogue was damaged in 1615. The Worms shammes Juspa Shammes (1604 to 1678) was among " +
                   "the first to link the synagogue compound with Rashi's memory; the name \"Rashi Chair\" is " +
                   "documented from about 1760. The tradition is precious: it tells how a kehillah kept the " +
                   "memory of a student who had sat in Worms and then taught all of Israel. It should not be " +
                   "confused with the eleventh-century yeshiva itself.",
            source = "Source: City of Worms, \"Rashi and Jewish Worms\"; SchUM-Städte, Raschi-Jeschiwa; Otto " +
                     "Böcher, study of the Worms synagogue (1960/61)." },

        new Entry {
            id = "gershom_takanos", title = "Takanos of Rabbeinu Gershom",
            body = "Rabbeinu Gershom ben Yehudah of Mainz, born in Metz about 960, was called Me'or HaGolah, the " +
                   "Light of the Exile. He died in Mainz in 1028, or, according to other accounts, in 1040. " +
                   "Takanos accepted in his name, and later reaffirmed by the sages of Ashkenaz, include these: " +
                   "a man may not marry more than one wife; a wife may not be divorced against her will; one " +
                   "may not read another person's letter without permission; and one who returned to Judaism " +
                   "after a forced conversion must not be shamed. Letters were often marked b'chadrag, under " +
                   "his cherem. Some enactments may have been confirmed at later assemblies; their authority " +
                   "in Ashkenaz is not in doubt. Rashi's teachers were his disciples.",
            source = "Source: Rama, Shulchan Aruch Even HaEzer 1:10 and 119:6; Jewish Encyclopedia, " +
                     "\"Gershom ben Judah\"; Avraham Grossman, The Early Sages of Ashkenaz." },

        new Entry {
            id = "kalonymus", title = "The Kalonymus Family of Mainz",
            body = "The Kalonymus family, originally of Lucca in Italy, became one of the leading houses of Mainz " +
                   "and of early Ashkenaz. Medieval sources, including Rabbi Elazar of Worms, tell that \"King " +
                   "Charles\" brought Rabbi Moshe ben Kalonymus and his household from Lombardy and settled them " +
                   "in Mainz. The date is uncertain: later writers give the year 917, or the reigns of " +
                   "Charlemagne, Charles the Bald, or Otto II, and modern historians treat the King Charles story " +
                   "as a founding legend. What is certain is that by the tenth and eleventh centuries the family " +
                   "stood at the center of Torah, piyut and communal leadership in Mainz, and that their Italian " +
                   "learning helped shape the rite of Ashkenaz.",
            source = "Source: Jewish Encyclopedia, \"Kalonymus\"; GDKE, Written Sources on the History of ShUM " +
                     "Sites; Avraham Grossman, The Early Sages of Ashkenaz, and Zion 40 (1975)." },

        // ---------------------------------------------------------------- Chapter 1, Speyer
        new Entry {
            id = "farm", title = "A Pen for the Kehillah",
            body = "The Jews who came to Speyer in 1084 were merchants, invited for trade, not for the plough. " +
                   "Bishop Rüdiger's charter gave them the right to exchange gold and silver and to buy and sell " +
                   "in their quarter and throughout the city. A small pen beside the houses is in that spirit: a " +
                   "few sheep for wool, and cows for milk, kept for the table of the kehillah rather than as a " +
                   "manor farm. Wool can go to the market; milk does not require a shochet. Meat does. In this " +
                   "game the Farm is that modest dirah, a communal yard, not a claim that the ShUM towns lived " +
                   "by agriculture.",
            source = "Source: Charter of Bishop Rüdiger of Speyer, 13 September 1084, clauses on trade in gold " +
                     "and silver and on buying and selling (Bodian, University of Texas at Austin); GDKE, " +
                     "Written Sources on the History of ShUM Sites, no. 13." },

        new Entry {
            id = "fishing", title = "The Wharf and the River",
            body = "The same charter of 1084 reaches to the river. The Jews of Speyer were given the right to " +
                   "buy and sell from their quarter out beyond the gate, down to the wharf and on the wharf " +
                   "itself. In 1074 Emperor Henry IV had already granted the Jews and Christians of Worms toll " +
                   "exemption on the Rhine; in 1090 he extended protection and trade rights for the Jews of " +
                   "Speyer and of Worms. Fishing on the Rhine was often a lordly privilege, so this game treats " +
                   "the dock as the landing they were granted, and the boat as a modest craft taking a permitted " +
                   "share of the catch. Only fish with fins and scales come to our table.",
            source = "Source: Charter of Bishop Rüdiger of Speyer, 13 September 1084, the wharf clause " +
                     "(Bodian; GDKE, Written Sources, no. 13, usque ad navalem portum et in ipso navali " +
                     "portu); Henry IV, 1074, discussed in Toch, The Jews in the Medieval German Kingdom; " +
                     "Henry IV, Speyer privilege, 19 February 1090, Regesta Imperii RI III,2,3 n. 1314; " +
                     "Vayikra 11:9–12." },

        new Entry {
            id = "shochet", title = "The Shochet",
            body = "A kehillah cannot sit down to meat until a trained shochet has done his work, and until the " +
                   "animal has been examined and found fit — a basic bedikah, already taught in tractate " +
                   "Chullin. Nothing of that work is shown here; the house, the appointment, and a kosher " +
                   "table are enough. The Speyer charter of 1084 already knows this law of the table: it " +
                   "allows the sale to Christians of slaughtered meat that the Jews themselves do not eat. " +
                   "Later Ashkenaz describes the office more formally, as when Rabbi Meir of Rothenburg " +
                   "discussed how a community may appoint a chazzan, sometimes also as shochet. The need is " +
                   "early; those later rulings were not written in 1084.",
            source = "Source: Charter of Bishop Rüdiger of Speyer, 13 September 1084, clause on meat unfit " +
                     "for Jews according to their law (Bodian; GDKE, Written Sources, no. 13); tractate " +
                     "Chullin; b. Bava Batra 8b; Ephraim Kanarfogel, \"The Appointment of Ḥazzanim in " +
                     "Medieval Ashkenaz,\" on later communal appointment, including R. Meir of Rothenburg." },

        new Entry {
            id = "rov", title = "The Rov",
            body = "In the Rhineland of the eleventh century a kehillah was led by scholars and by lay notables, " +
                   "the parnasim. The Speyer charter calls for a Jewish leader to judge quarrels among the " +
                   "Jews, and, if he cannot, for the case to go to the bishop or his chamberlain. The word rov " +
                   "in this game names the scholar the town sets at its head to rule on questions of halachah, " +
                   "without claiming that every settlement of 1084 already hired a rabbi in the later communal " +
                   "sense. Worms and Mainz already stood as houses of learning when Speyer was founded from " +
                   "Mainz, \"our mother city.\" A rov's ruling in play is a decision, not a spell.",
            source = "Source: Charter of Bishop Rüdiger of Speyer, 13 September 1084, clause on the Jewish " +
                     "leader as judge (Bodian; GDKE, Written Sources, no. 13); the 1104 Speyer inauguration " +
                     "narrative, calling Mainz \"our mother city\" (GDKE, Written Sources, no. 18); Avraham " +
                     "Grossman, The Early Sages of Ashkenaz." },

        // ---------------------------------------------------------------- Chapter 2, Worms
        new Entry {
            id = "letters_rhine", title = "Letters of the Rhine",
            body = "The kehillos of the Rhine settled hard matters by letters, by law and by trust, not by " +
                   "force. When goods were lost on the river — in a shipwreck, or in any other way — a " +
                   "community would write to its neighbour and ask that a proclamation be made: whoever held " +
                   "those goods should return them to their owner, and the two kehillos would judge the " +
                   "partners' loss together. Worms and Mainz already stood as houses of learning and of " +
                   "trade; Speyer was not yet founded. This page remembers the first letter the Shamash " +
                   "of Worms carried north to Mainz, down the Rhine, before Shabbos.",
            source = "Source: A responsum attributed to Rabbeinu Gershom on cargo lost in a shipwreck (GDKE " +
                     "no. 2; Agus, Urban Civilization in Pre-Crusade Europe, 1968, no. 11); the later Speyer " +
                     "wording that calls Mainz \"the oldest and most illustrious of the kehillos\" (GDKE no. " +
                     "18) is later than this letter and is not used as a claim about 1065." },

        new Entry {
            id = "beis_din", title = "The Beis Din",
            body = "Jewish law asks for a court of three in monetary cases. The ShUM towns later " +
                   "became famous for sitting together. Their joint ordinances, the Takkanot ShUM, were " +
                   "gathered at Mainz in 1220 and again at Speyer in 1223, and they treated taxes, loans, " +
                   "kosher wine, the cherem, and the rule that the judge's office should not be conferred " +
                   "by non-Jewish influence. Those assemblies belong to the thirteenth century, not to the " +
                   "years of Chapters 1 and 2. In this game a beis din of three dayanim is the kehillah's " +
                   "own court, in the spirit of the charter's grant of inner judgment, and a seed of the " +
                   "later ShUM synods — which the Sefer will date honestly when that chapter comes.",
            source = "Source: Mishnah Sanhedrin 1:1 and b. Sanhedrin 3a; Charter of Bishop Rüdiger of " +
                     "Speyer, 13 September 1084, on adjudication among the Jews; Rainer J. Barzen, " +
                     "Taqqanot Qehillot Šum (2019); Encyclopaedia Judaica, \"Shum\"; Landesmuseum " +
                     "Mainz, on the statutes of about 1220." }
    };
}

/// <summary>The Sefer, opened from the HUD; shows the unlocked pages one at a time.</summary>
public class CodexUI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it stays null until Ensure has created the object; CodexData.UnlockNew
    /// checks it before flagging a badge.
    /// </summary>
    public static CodexUI I;
    static readonly Color Cream = HUD.Cream, Gold = HUD.Gold;
    /// <summary>
    /// Dark brown used for the title and body text on the parchment page.
    /// </summary>
    static readonly Color Ink = new Color(0.18f, 0.11f, 0.05f);

    Canvas canvas;
    RectTransform panel;
    TMP_Text title, body, source, counter;
    /// <summary>
    /// Index into the open list of unlocked pages, not into CodexData.All.
    /// </summary>
    int page;
    Button bookBtn;
    TMP_Text bookLabel;
    /// <summary>
    /// Badge on the book button, shown by Update whenever hasNew is set.
    /// </summary>
    RectTransform newDot;
    /// <summary>
    /// Accumulated unscaled time that drives the pulse of the book button.
    /// </summary>
    float pulse;
    /// <summary>
    /// Set by MarkNew and cleared by Open, so the badge lasts until the book is opened.
    /// </summary>
    bool hasNew;
    /// <summary>
    /// Never cleared, so each later Open without an id returns to this page again.
    /// </summary>
    string lastNew;

    /// <summary>
    /// False until Awake has built the canvas, and false again after Close hides it.
    /// </summary>
    public bool IsOpen => canvas && canvas.gameObject.activeSelf;

    /// <summary>
    /// Creates the book at most once, and only once the HUD exists, because Awake adds its button
    /// to the HUD through HUD.I. Repeated calls create no second book.
    /// </summary>
    public static void Ensure()
    {
        if (I || !HUD.I) return;
        new GameObject("Codex").AddComponent<CodexUI>();
    }

    void Awake()
    {
        I = this;
        var h = HUD.I;

        // The button passes null, so Open falls back to the last flagged page.
        bookBtn = h.AddRound("book", "Sefer", () => Open(null), new Vector2(0, -122), out bookLabel);
        // The badge starts hidden and Update shows it while hasNew is set.
        newDot = h.AddBadge(bookBtn, "!");
        newDot.gameObject.SetActive(false);

        var cv = new GameObject("CodexCanvas");
        cv.transform.SetParent(transform, false);
        canvas = cv.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Over the title (50) and the chapter card (45), which open the book; the quit card uses
        // order 80, so it draws over the open book.
        canvas.sortingOrder = 55;
        var s = cv.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1080, 1080);
        // Portrait screens match width (0) and landscape screens match height (1) against the 1080
        // by 1080 reference. On a 1080 by 1920 portrait screen the scale is 1080 / 1080 = 1. This
        // is chosen once, here; later orientation changes only resize the panel in Update.
        s.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        cv.AddComponent<GraphicRaycaster>();

        var dim = h.NewRt("Dim", cv.transform);
        HUD.StretchRt(dim);
        // Full-screen black layer at 62 percent opacity behind the book.
        dim.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.62f);

        panel = h.NewRt("Book", cv.transform);
        // The plate takes raycasts, so clicks that land on the book go to the book.
        h.MakeKitPlate(panel, "panel_task").raycastTarget = true;
        h.Corners(panel, 84, 4);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        // Starting size only; while the book is open, Update replaces it every frame.
        panel.sizeDelta = new Vector2(980, 1000);

        var pg = h.NewRt("Page", panel);
        pg.gameObject.AddComponent<Image>().color = new Color(0.93f, 0.87f, 0.74f);
        HUD.StretchRt(pg, 46, 170, 46, 46);
        var shadow = pg.gameObject.AddComponent<Shadow>();
        shadow.effectColor = new Color(0, 0, 0, 0.5f);
        shadow.effectDistance = new Vector2(4, -4);

        // Page counter in the top right; Show fills it as "Page x of n" or "0/total pages".
        counter = h.MakeText(pg, "", 26, true, TextAnchor.UpperRight, new Color(0.45f, 0.3f, 0.12f));
        HUD.StretchRt(counter.rectTransform, 30, 0, 30, 18);
        Plain(counter);
        title = h.MakeTextF(pg, "", 48, HUD.F.Title, TextAnchor.UpperLeft, Ink);
        HUD.StretchRt(title.rectTransform, 36, 0, 36, 52);
        Plain(title);
        body = h.MakeText(pg, "", 33, false, TextAnchor.UpperLeft, Ink);
        HUD.StretchRt(body.rectTransform, 36, 120, 36, 124);
        Plain(body);
        body.lineSpacing = 10;
        // Citation line anchored to the bottom of the page and set in italics below the body text.
        source = h.MakeText(pg, "", 24, false, TextAnchor.LowerLeft, new Color(0.4f, 0.26f, 0.1f));
        HUD.StretchRt(source.rectTransform, 36, 22, 36, 0);
        Plain(source);
        source.fontStyle = FontStyles.Italic;

        var row = h.NewRt("Row", panel);
        row.anchorMin = new Vector2(0f, 0f);
        row.anchorMax = new Vector2(1f, 0f);
        row.pivot = new Vector2(0.5f, 0f);
        // The row is 80 units narrower than the panel, 130 tall, and sits 30 above the panel's
        // bottom edge; the layout group splits its width evenly among the three buttons.
        row.sizeDelta = new Vector2(-80, 130);
        row.anchoredPosition = new Vector2(0, 30);
        var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        hl.spacing = 16;
        hl.childForceExpandWidth = true;
        hl.childForceExpandHeight = true;
        // Prev and Next both go through Flip, which wraps at either end of the list.
        h.MakeBig(row, "Prev", null, () => Flip(-1));
        h.MakeBig(row, "Close", null, Close, true);
        h.MakeBig(row, "Next", null, () => Flip(1));

        // The overlay stays hidden until Open shows it.
        cv.SetActive(false);
    }

    /// <summary>
    /// Gives a text field the "Page" material through the HUD, so it depends on HUD.I being set.
    /// </summary>
    static void Plain(TMP_Text t)
    {
        HUD.I.SetMat(t, "Page");
    }

    /// <summary>
    /// Runs every frame, open or closed: it keeps the badge in step with hasNew, animates the
    /// button, and resizes the panel while the book is open.
    /// </summary>
    void Update()
    {
        if (newDot) newDot.gameObject.SetActive(hasNew);
        if (hasNew && bookBtn)
        {
            // Unscaled time keeps the pulse moving even when Time.timeScale is zero.
            pulse += Time.unscaledDeltaTime;
            // Scale runs from 1 to 1.07 as 1 + 0.07 times the absolute value of sin(3t), so it
            // peaks about every pi / 3, roughly 1.05 seconds.
            bookBtn.transform.localScale =
                Vector3.one * (1f + 0.07f * Mathf.Abs(Mathf.Sin(pulse * 3f)));
        }
        else if (bookBtn) bookBtn.transform.localScale = Vector3.one;
        if (IsOpen)
        {
            bool port = Screen.height > Screen.width;
            // Portrait screens get a 1000 by 1500 panel and landscape screens a 1180 by 980 panel,
            // overriding the 980 by 1000 set in Awake.
            panel.sizeDelta = port ? new Vector2(1000, 1500) : new Vector2(1180, 980);
        }
    }

    /// <summary>
    /// Only records the flag and the id; the book stays closed until the player opens it.
    /// </summary>
    public void MarkNew(string id) { hasNew = true; lastNew = id; }

    /// <summary>
    /// Snapshot of the unlocked entries in CodexData.All order, rebuilt on each Open, so pages
    /// unlocked while the book is open appear only after it is opened again.
    /// </summary>
    List<CodexData.Entry> open = new List<CodexData.Entry>();

    /// <summary>
    /// Rebuilds the page list, picks a start page, clears the badge, pauses the game and draws the
    /// page. The start page is the given id, or else lastNew. FindIndex gives -1 for an id that is
    /// not unlocked, and Max turns that into 0. Example: with charter, shul and farm unlocked,
    /// Open("farm") starts at page 2.
    /// </summary>
    public void Open(string id = null)
    {
        var have = CodexData.Unlocked();
        open = CodexData.All.Where(e => have.Contains(e.id)).ToList();
        page = 0;
        if (id == null) id = lastNew;
        if (id != null) page = Mathf.Max(0, open.FindIndex(e => e.id == id));
        hasNew = false;
        canvas.gameObject.SetActive(true);
        // The game stays paused while the book is open; Close restores speed through
        // GameSpeed.Apply.
        Time.timeScale = 0f;
        Show();
    }

    public void Close()
    {
        canvas.gameObject.SetActive(false);
        // Game speed is restored only when neither the main menu nor a cinematic is active;
        // otherwise Time.timeScale is left at zero.
        if (!MainMenu.Showing && !Cinematic.Playing) GameSpeed.Apply();
    }

    /// <summary>
    /// Adding the count before the modulo keeps the result non-negative when going back. Example: 3
    /// pages, page 0, d = -1 gives (0 - 1 + 3) % 3 = 2, the last page.
    /// </summary>
    void Flip(int d)
    {
        // With no unlocked pages there is nothing to flip, and the placeholder text stays up.
        if (open.Count == 0) return;
        page = (page + d + open.Count) % open.Count;
        Show();
    }

    void Show()
    {
        // Counts every page in the book, locked or not, for the "unlocked" figure.
        int total = CodexData.All.Length;
        // With nothing unlocked, Show writes a placeholder page with an empty citation and returns
        // before indexing the empty list.
        if (open.Count == 0)
        {
            title.text = "Sefer of ShUM";
            body.text = "Pages of history unlock as you complete the tasks of each town.\n\n"
                + "Begin from the main menu: Worms, then Speyer.";
            source.text = "";
            counter.text = $"0/{total} pages";
            return;
        }
        var e = open[page];
        title.text = e.title;
        body.text = e.body;
        source.text = e.source;
        // Example with 5 of the 18 pages unlocked, on the second one: "Page 2 of 5  ·  5/18
        // unlocked".
        counter.text = $"Page {page + 1} of {open.Count}  ·  {open.Count}/{total} unlocked";
    }
}

/// <summary>
/// The Quit gesture, available only where the game has a window that can be closed. Quitting
/// first writes the progress, then asks for confirmation on a card.
/// </summary>
public class DesktopQuit : MonoBehaviour
{
    /// <summary>Tests, and anything else that drives a town without wanting it to close.</summary>
    public static bool SuppressQuit = false;

    /// <summary>How many times the gesture has asked for the game to close, suppressed or not.</summary>
    public static int QuitRequests;

    /// <summary>
    /// True while the card exists; ShowCard sets it last and HideCard clears it first.
    /// </summary>
    public static bool ConfirmOpen;

    /// <summary>
    /// The component on the current card object, or null when no card is shown.
    /// </summary>
    public static DesktopQuit I;

    /// <summary>True where the game has a window that can be closed.</summary>
    public static bool Available => DisplaySettings.ShowDesktopOptions;

    /// <summary>Where the progress is written.</summary>
    public static void SaveProgress()
    {
        // The letter is saved first if it is active. Then the campaign saves, or, when only a town
        // is running, the town is saved for the current chapter; with neither present, only the
        // letter save runs.
        M01Letter.SaveIfActive();
        if (Campaign.I) Campaign.I.SaveProgress();
        else if (Game.I) TownSave.Save(Campaign.Chapter);
    }

    /// <summary>Quit was pressed: save, then ask. Nothing is destroyed at this point.</summary>
    public static void Ask()
    {
        // Where Available is false, pressing Quit neither saves nor shows a card.
        if (!Available) return;
        // Progress is written before the card appears, so it is already saved whichever button is
        // then chosen.
        SaveProgress();
        ShowCard();
    }

    /// <summary>Yes, Quit.</summary>
    public static void Confirm()
    {
        // Written again, so anything changed while the card was up is kept as well.
        SaveProgress();
        // Counted even when SuppressQuit holds the game open, so a test can check that the gesture
        // reached this point.
        QuitRequests++;
        Debug.Log("[DesktopQuit] leaving the town, progress saved");
        // The card is removed before the suppression check, so ConfirmOpen is false in both cases.
        HideCard();
        if (SuppressQuit) return;
        Application.Quit();
    }

    /// <summary>
    /// Closes the card and plays a click; it does not save again, since Ask already did.
    /// </summary>
    public static void Stay()
    {
        HideCard();
        Sfx.Play("sfx_click", 0.7f, 0.06f, 0.06f);
    }

    // ---------------------------------------------------------------- the card

    public static GameObject Card;
    /// <summary>
    /// Static handles to the card's widgets, set in ShowCard and cleared to null in HideCard.
    /// </summary>
    public static UnityEngine.UI.Button StayButton, QuitButton;
    public static TMPro.TMP_Text TitleText, BodyText;

    /// <summary>
    /// Builds a fresh card each time. HideCard runs first, so a second Ask replaces the old card
    /// rather than stacking a new one on it. With no HUD nothing is shown, though Ask has already
    /// saved.
    /// </summary>
    static void ShowCard()
    {
        if (!HUD.I) return;
        HideCard();
        var go = new GameObject("QuitConfirm");
        I = go.AddComponent<DesktopQuit>();
        Card = go;

        var cv = go.AddComponent<Canvas>();
        cv.renderMode = RenderMode.ScreenSpaceOverlay;
        // Order 80 draws the card above the open book, which uses 55.
        cv.sortingOrder = 80;
        var s = go.AddComponent<CanvasScaler>();
        s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        s.referenceResolution = new Vector2(1080, 1080);
        // Portrait matches width and landscape matches height, the same rule the book uses.
        s.matchWidthOrHeight = Screen.height > Screen.width ? 0f : 1f;
        go.AddComponent<GraphicRaycaster>();

        var dim = HUD.I.NewRt("Dim", go.transform);
        HUD.StretchRt(dim);
        dim.gameObject.AddComponent<Image>().color = new Color(0.03f, 0.025f, 0.02f, 0.55f);
        // The dim layer acts as a button, so a click outside the plate counts as Stay; no
        // transition, so the layer never tints.
        var dimBtn = dim.gameObject.AddComponent<Button>();
        dimBtn.transition = Selectable.Transition.None;
        dimBtn.onClick.AddListener(Stay);

        var plate = HUD.I.NewRt("Plate", go.transform);
        HUD.I.MakeKitPlate(plate, "panel_task");
        plate.anchorMin = plate.anchorMax = new Vector2(0.5f, 0.5f);
        // The plate is 820 by 520 and centered on the screen.
        plate.sizeDelta = new Vector2(820, 520);
        HUD.I.Corners(plate, 56, 4);

        TitleText = HUD.I.MakeTextF(plate, "Leave the town?", 52, HUD.F.Title, TextAnchor.UpperCenter, HUD.Gold);
        HUD.StretchRt(TitleText.rectTransform, 36, 0, 36, 36);

        BodyText = HUD.I.MakeTextF(plate, "Your progress is saved.", 36, HUD.F.Semi,
            TextAnchor.UpperCenter, HUD.Cream);
        var bodyRt = BodyText.rectTransform;
        bodyRt.anchorMin = new Vector2(0f, 1f);
        bodyRt.anchorMax = new Vector2(1f, 1f);
        bodyRt.pivot = new Vector2(0.5f, 1f);
        bodyRt.sizeDelta = new Vector2(-72, 80);
        // The body text is inset 36 on each side (72 in total), 80 tall, and placed 130 below the
        // plate's top edge.
        bodyRt.anchoredPosition = new Vector2(0, -130);

        var row = HUD.I.NewRt("Choices", plate);
        row.anchorMin = new Vector2(0f, 0f);
        row.anchorMax = new Vector2(1f, 0f);
        row.pivot = new Vector2(0.5f, 0f);
        row.sizeDelta = new Vector2(-72, 132);
        row.anchoredPosition = new Vector2(0, 40);
        var grid = row.gameObject.AddComponent<GridLayoutGroup>();
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 2;
        grid.childAlignment = TextAnchor.MiddleCenter;
        grid.spacing = new Vector2(20, 0);
        // Two 340-wide cells plus 20 of spacing make 700, which fits the row's 748, the 820 plate
        // width less 72.
        grid.cellSize = new Vector2(340, 120);

        StayButton = HUD.I.MakeCarved(row, "Stay", () => Stay(), false);
        QuitButton = HUD.I.MakeCarved(row, "Quit", () => Confirm(), true);

        // Both button labels auto-size between 30 and 40 so each fits its 340 by 120 cell.
        foreach (var b in new[] { StayButton, QuitButton })
            foreach (var t in b.GetComponentsInChildren<TMPro.TMP_Text>())
            {
                t.enableAutoSizing = true;
                t.fontSizeMin = 30;
                t.fontSizeMax = 40;
                t.fontSize = 36;
            }
        // Set only after every part of the card is built.
        ConfirmOpen = true;
    }

    /// <summary>
    /// Unity's Destroy takes effect at the end of the frame, but the static references are cleared
    /// at once, so no later reader holds a destroyed card. Calling this with no card only resets
    /// the fields.
    /// </summary>
    static void HideCard()
    {
        ConfirmOpen = false;
        if (Card) Destroy(Card);
        Card = null;
        I = null;
        StayButton = QuitButton = null;
        TitleText = BodyText = null;
    }
}
