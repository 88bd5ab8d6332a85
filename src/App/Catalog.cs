using System;
using System.Collections.Generic;

using System.Collections.Concurrent;
using Localization;
using Microsoft.Win32;

#pragma warning disable 219, 414

namespace App
{
    internal sealed class TokenRecord
    {
        public string Name = null;
        public string Alias = null;
        public string Value = null;
        public string Token = null;
    }

    internal sealed class ItemGroup
    {
        public string Heading = null;
        public string Subtitle = null;
        public string Footer = null;
        public string Notes = null;


        /// <summary>
        /// Readonly pins the list instance only. Its contents can still be added to or cleared, and
        /// other objects may hold the same list.
        /// </summary>
        public readonly List<PageRecord> Entries = new List<PageRecord>();
    }

    internal sealed class SiteConfig
    {
        /// <summary>
        /// Copies fields one by one, so a field added to SiteConfig is not carried over unless it
        /// is also assigned here. The copies are strings, which are immutable, so editing the clone
        /// never changes the source.
        /// </summary>
        public SiteConfig Duplicate() // clone
        {
            // 克隆

            SiteConfig copy = new SiteConfig();
            copy.Root = this.Root;
            copy.Theme = this.Theme;
            copy.Title = this.Title;
            copy.Description = this.Description;
            copy.DefaultLocale = this.DefaultLocale;
            copy.Mode = this.Mode;
            copy.DefaultPath = this.DefaultPath;
            copy.Owner = this.Owner;

            return copy;
        }

        public string Root = string.Empty;
        public string Theme = string.Empty;
        public string Title = string.Empty;
        public string Description = string.Empty;
        /// <summary>
        /// DefaultLocale and DefaultPath start from localized text instead of empty strings. Each
        /// new instance reads them when it is constructed, and Duplicate then overwrites both with
        /// the source's values.
        /// </summary>
        public string DefaultLocale = Localization.StringDecoder.GetString62();
        public string Mode = string.Empty;
        public string DefaultPath = Localization.StringDecoder.GetString6();
        public string Owner = string.Empty;
    }

    internal sealed class PageRecord
    {
        public string Id = null;
        public string Key = null;
        public string Name = null;
        public string Code = null;
        public string Kind = null;
        public string Label = null;
        public int Position = 0;
        public string Source = null;
        /// <summary>
        /// Text fields from here on default to empty and need no null check. The identifying fields
        /// above start as null.
        /// </summary>
        public string Header = string.Empty;
        public string Body = string.Empty;

        public bool IsEnabled = false;
        public bool IsHidden = false;

        public string Footer = string.Empty;
        public string Caption = string.Empty;
        public string Note = string.Empty;
        public string Summary = string.Empty;
        public string Detail = string.Empty;
        public string Tag = string.Empty;
        public string Extra = string.Empty;

        public List<HazardEntry> Lines = new List<HazardEntry>();

        /// <summary>
        /// Back-reference to the owning group. Nothing here keeps it consistent with
        /// ItemGroup.Entries, so code that adds or moves a page updates both sides.
        /// </summary>
        public ItemGroup Group = null;
    }

    internal sealed class ArticleInfo
    {
        public string Identifier = null;
        public string Alias = null;
        public string Prefix = null;
        public string Suffix = null;
        public string Headline = null;
        public string Subheadline = null;
        public string Author = string.Empty;

        public string Category = string.Empty;
        public bool IsPublished = false;
        public string Intro = string.Empty;
        public string Outro = string.Empty;
        public string Image = string.Empty;
        public string Thumbnail = string.Empty;
        public string Link = string.Empty;
    }

    internal sealed class ArticleGroup
    {
        public string Code = null;
        public string Slug = null;
        public string Caption = null;
        public string Legend = null;
        public List<ArticleInfo> Articles = new List<ArticleInfo>();
    }

    internal sealed class NameRecord
    {
        public string Title = null;
        public string Alias = null;
        public string Prefix = null;

        public string Suffix = null;
    }

    internal sealed class ReportConfig
    {
        public int Width = 0;

        public string Name = string.Empty;
        public string Alias = string.Empty;
        public string Header = string.Empty;

        public string Footer = string.Empty;

        public List<HazardEntry> Rows = new List<HazardEntry>();
        public string Description = string.Empty;

        /// <summary>
        /// Theme defaults to the same localized text as SiteConfig.DefaultLocale.
        /// </summary>
        public string Theme = Localization.StringDecoder.GetString62();
        public int Height = 0;

        public string Notes = string.Empty;

        public bool IsVisible = false;
    }

    internal sealed class Catalog
    {
        public int Version = 0;

        /// <summary>
        /// Pages and Authors cannot be reassigned, but Groups and Index can be replaced wholesale.
        /// </summary>
        public readonly List<PageRecord> Pages = new List<PageRecord>();
        public readonly List<NameRecord> Authors = new List<NameRecord>();

        public List<ArticleGroup> Groups = new List<ArticleGroup>();

        /// <summary>
        /// Keys are compared ordinally, so lookups are case-sensitive and culture-independent. A
        /// missing key throws on the indexer, so callers should use TryGetValue.
        /// </summary>
        public Dictionary<string, List<ArticleInfo>> Index = new Dictionary<string, List<ArticleInfo>>(StringComparer.Ordinal);


        public string Path = string.Empty;
    }

    internal sealed class BookMetadata
    {
        public string MatchText = null;
        public string Code = null;
        public string DisplayText = null;
        public int DisplayTextOccurrence = 0;
        public string BaseCode = null;
        public int BaseCodeOccurrence = 0;
        public string Name = null;
        public int MatchIndex = 0;
        public int MatchLength = 0;
        public int MatchOccurrence = 0;
        public string ReplacementText = null;
        public int ReplacementIndex = 0;
        public int ReplacementLength = 0;
        public int ReplacementOccurrence = 0;
        public int MatchLine = 0;
        public int MatchColumn = 0;
        public int ReplacementLine = 0;
        public int ReplacementColumn = 0;
        public bool HasInvisibleChars = false;
        public string AliasPrefix = null;
    }

    internal sealed class TimedRecord
    {
        public bool IsEnabled = false;
        public string Reason = null;
        public string Message = null;
        public DateTime? ExpiresAt = null;
    }

    internal sealed class SyncOptions
    {
        public int MaxCount = 0;
        public string Prefix = null;
        public string Suffix = null;
        public string Separator = null;
        public bool IsPartial = false;
        public bool IsFull = false;
        public bool IsRequired = false;
        public bool IsCompact = false;
        public int StartIndex = 0;
    }
}
