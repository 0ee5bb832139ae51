/*
 * Declares Script, a byte-sized enum with one member per Unicode script name, plus Unknown for the
 * zero value; names keep their underscored spelling, such as Old_Italic.
 */
namespace AlnoTo.Text;

/// <summary>Die Unicode-Schriften (Script-Eigenschaft).</summary>
public enum Script : byte
{
    /// <summary>
    /// Unknown is 0, so default(Script) reads as Unknown; each later member takes the next byte
    /// value in declaration order, so inserting a name shifts every value after it.
    /// </summary>
    Unknown = 0, Adlam, Ahom, Anatolian_Hieroglyphs, Arabic, Armenian, Avestan, Balinese, Bamum, Bassa_Vah, Batak, Bengali,
    Beria_Erfe, Bhaiksuki, Bopomofo, Brahmi, Braille, Buginese, Buhid, Canadian_Aboriginal, Carian, Caucasian_Albanian,
    Chakma, Cham, Cherokee, Chorasmian, Common, Coptic, Cuneiform, Cypriot, Cypro_Minoan, Cyrillic, Deseret, Devanagari,
    Dives_Akuru, Dogra, Duployan, Egyptian_Hieroglyphs, Elbasan, Elymaic, Ethiopic, Garay, Georgian, Glagolitic, Gothic,
    Grantha, Greek, Gujarati, Gunjala_Gondi, Gurmukhi, Gurung_Khema, Han, Hangul, Hanifi_Rohingya, Hanunoo, Hatran,
    Hebrew, Hiragana, Imperial_Aramaic, Inherited, Inscriptional_Pahlavi, Inscriptional_Parthian, Javanese, Kaithi,
    Kannada, Katakana, Kawi, Kayah_Li, Kharoshthi, Khitan_Small_Script, Khmer, Khojki, Khudawadi, Kirat_Rai, Lao, Latin,
    Lepcha, Limbu, Linear_A, Linear_B, Lisu, Lycian, Lydian, Mahajani, Makasar, Malayalam, Mandaic, Manichaean, Marchen,
    /// <summary>
    /// Values are implicit, so any stored or serialized byte stays tied to this exact order and
    /// count of members.
    /// </summary>
    Masaram_Gondi, Medefaidrin, Meetei_Mayek, Mende_Kikakui, Meroitic_Cursive, Meroitic_Hieroglyphs, Miao, Modi, Mongolian,
    Mro, Multani, Myanmar, Nabataean, Nag_Mundari, Nandinagari, New_Tai_Lue, Newa, Nko, Nushu, Nyiakeng_Puachue_Hmong,
    Ogham, Ol_Chiki, Ol_Onal, Old_Hungarian, Old_Italic, Old_North_Arabian, Old_Permic, Old_Persian, Old_Sogdian,
    Old_South_Arabian, Old_Turkic, Old_Uyghur, Oriya, Osage, Osmanya, Pahawh_Hmong, Palmyrene, Pau_Cin_Hau, Phags_Pa,
    Phoenician, Psalter_Pahlavi, Rejang, Runic, Samaritan, Saurashtra, Sharada, Shavian, Siddham, Sidetic, SignWriting,
    Sinhala, Sogdian, Sora_Sompeng, Soyombo, Sundanese, Sunuwar, Syloti_Nagri, Syriac, Tagalog, Tagbanwa, Tai_Le, Tai_Tham,
    Tai_Viet, Tai_Yo, Takri, Tamil, Tangsa, Tangut, Telugu, Thaana, Thai, Tibetan, Tifinagh, Tirhuta, Todhri, Tolong_Siki,
    /// <summary>
    /// All members fit in the byte base type, since the list stays under 256 entries; a member past
    /// 255 would not compile.
    /// </summary>
    Toto, Tulu_Tigalari, Ugaritic, Vai, Vithkuqi, Wancho, Warang_Citi, Yezidi, Yi, Zanabazar_Square,
}
