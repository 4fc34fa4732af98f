/*
 * Two bilingual content records, one for lessons and one for searchable text chunks. Each stores
 * Turkish and English variants, and exposes properties that choose between them through UiLang.
 */
using System;

namespace DataEngineer.Core;

public sealed class LearnLesson
{
    public required string Id { get; init; }
    public required string TitleTr { get; init; }
    public required string TitleEn { get; init; }
    public required LearnArtKind Art { get; init; }
    public required string[] StepsTr { get; init; }
    public required string[] StepsEn { get; init; }
    public required string BodyTr { get; init; }
    public required string BodyEn { get; init; }

    public string Title => UiLang.T(TitleTr, TitleEn);
    /// <summary>
    /// Selects the whole step array at once by UiLang.IsTurkish, rather than choosing item by item.
    /// </summary>
    public string[] Steps => UiLang.IsTurkish ? StepsTr : StepsEn;
    public string Body => UiLang.T(BodyTr, BodyEn);
}

public sealed class LearnChunk
{
    public required string Id { get; init; }
    public required string TitleTr { get; init; }
    public required string TitleEn { get; init; }
    public required string TextTr { get; init; }
    public required string TextEn { get; init; }
    public string[] Tags { get; init; } = Array.Empty<string>();

    public string Title => UiLang.T(TitleTr, TitleEn);
    public string Text => UiLang.T(TextTr, TextEn);
    /// <summary>
    /// Combines both languages' titles and texts plus the tags, lower-cased with the invariant
    /// culture, so a search matches in either language whatever the UI setting; the string is
    /// rebuilt on each access.
    /// </summary>
    public string SearchBlob =>
        (TitleTr + " " + TitleEn + " " + TextTr + " " + TextEn + " " + string.Join(' ', Tags)).ToLowerInvariant();
}
