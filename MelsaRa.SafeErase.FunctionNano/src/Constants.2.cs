/*
 * Holds static lookup tables keyed by erase method or by message text, plus a few product-level
 * strings, all filled by field initializers when the class is first used. The method tables map
 * each NativeMethods.ESafeEraseMethode value to a brief pattern text, a flag, three caption and
 * description pairs, or a long display name. Controller reads MethodTranslations and
 * MethodBriefDescriptions when it builds the report for a run. ActionsForMessages maps message
 * texts to pairs of action captions, and its nested MessageActionTable keeps the first list when a
 * key is added twice. Values taken from Strings are read once at initialization and are not
 * refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.FunctionNano.License;
using MelsaRa.SafeErase.Helpers;
using MelsaRa.SafeErase.Resources.Properties;

namespace MelsaRa.SafeErase.FunctionNano
{
  public static partial class Constants
  {
    /// <summary>
    /// Each text is the literal "Zeichen: " followed by a fixed pattern. Only the RandomBitStream,
    /// RandomAscii and IntelligentRewrite entries also include a value from Strings, read once at
    /// initialization; the four AES-based entries share the same text. Controller.StartProcessing
    /// reads this table by indexer on every run, even when SolidErase mode is on. Any method passed
    /// to Controller.Start must therefore be a key here, or a KeyNotFoundException is thrown before
    /// the worker starts. There is an entry for each of the fourteen methods that also appear in
    /// FixedMethods and MethodTranslations.
    /// </summary>
    public static readonly Dictionary<NativeMethods.ESafeEraseMethode, string>
                           MethodBriefDescriptions = new Dictionary<NativeMethods.ESafeEraseMethode, string>
                                                     {
                                                       {NativeMethods.ESafeEraseMethode.Zeros, "Zeichen: 0x00"},
                                                       {NativeMethods.ESafeEraseMethode.Ones,  "Zeichen: 0xFF"},
                                                       {
                                                         NativeMethods.ESafeEraseMethode.RandomBitStream,
                                                         "Zeichen: a98576fbde ( " + Strings.Sanitize + ")"
                                                       },
                                                       {NativeMethods.ESafeEraseMethode.Standard, "Zeichen: 0xFF,0xFF,rand"},
                                                       {
                                                         NativeMethods.ESafeEraseMethode.DoD522022M,
                                                         "Zeichen: 0xFF   / 0x00 / rand"
                                                       },
                                                       {
                                                         NativeMethods.ESafeEraseMethode.Bsi,
                                                         "Zeichen: 0xFF / 0x00 / 0xFF"
                                                       },
                                                       {
                                                         NativeMethods.ESafeEraseMethode.Tdea,
                                                         "Zeichen: 3DDEA-ECB"
                                                       },
                                                       {
                                                         NativeMethods.ESafeEraseMethode.RandomAscii,
                                                         "Zeichen: iyHkdtX4Hb (" + Strings.Sanitize + ")"
                                                       },
                                                       {NativeMethods.ESafeEraseMethode.Aes128, "Zeichen: Key+Seed"},
                                                       {NativeMethods.ESafeEraseMethode.Aes192, "Zeichen: Key+Seed"},
                                                       {NativeMethods.ESafeEraseMethode.Aes256, "Zeichen: Key+Seed"},
                                                       {
                                                         NativeMethods.ESafeEraseMethode.Aes256Twofish,
                                                         "Zeichen: Key+Seed"
                                                       },
                                                       {
                                                         NativeMethods.ESafeEraseMethode.IntelligentRewrite,
                                                         "Zeichen: " + Strings.MethodIntelligentRewriteShortDescription
                                                       },
                                                       {
                                                         NativeMethods.ESafeEraseMethode.SolidErase,
                                                         "Zeichen: None"
                                                       }
                                                     };

    /// <summary>
    /// Seven methods are true (Zeros, Ones, Standard, DoD522022M, Bsi, Tdea, SolidErase) and the
    /// other seven are false. Reading a method outside these fourteen by indexer throws
    /// KeyNotFoundException, so callers that may hold other enum values need TryGetValue. readonly
    /// fixes only the reference, so the flags themselves can still be changed at runtime.
    /// </summary>
    public static readonly Dictionary<NativeMethods.ESafeEraseMethode, bool>
                           FixedMethods = new Dictionary<NativeMethods.ESafeEraseMethode, bool>
                                          {
                                            {NativeMethods.ESafeEraseMethode.Zeros,             true},
                                            {NativeMethods.ESafeEraseMethode.Ones,              true},
                                            {NativeMethods.ESafeEraseMethode.RandomBitStream,   false},
                                            {NativeMethods.ESafeEraseMethode.Standard,          true},
                                            {NativeMethods.ESafeEraseMethode.DoD522022M,        true},
                                            {NativeMethods.ESafeEraseMethode.Bsi,               true},
                                            {NativeMethods.ESafeEraseMethode.Tdea,              true},
                                            {NativeMethods.ESafeEraseMethode.RandomAscii,       false},
                                            {NativeMethods.ESafeEraseMethode.Aes128,            false},
                                            {NativeMethods.ESafeEraseMethode.Aes192,            false},
                                            {NativeMethods.ESafeEraseMethode.Aes256,            false},
                                            {NativeMethods.ESafeEraseMethode.Aes256Twofish,     false},
                                            {NativeMethods.ESafeEraseMethode.IntelligentRewrite,false},
                                            {NativeMethods.ESafeEraseMethode.SolidErase,        true}
                                          };

    /// <summary>
    /// Starts empty. readonly fixes only the reference, so methods can be added to or removed from
    /// this one shared list at runtime, and every reader sees the same instance and its current
    /// contents.
    /// </summary>
    public static readonly List<NativeMethods.ESafeEraseMethode> NotSupportedEraseMethodesSolidState = new List<NativeMethods.ESafeEraseMethode>();
    
    /// <summary>
    /// Each method maps to three pairs in a fixed order: Overall, Safeness, Speed. Item1 is the
    /// shared caption from Strings and Item2 is the method-specific text. Thirteen methods are
    /// covered; SolidErase has no entry, so reading it by indexer throws KeyNotFoundException and
    /// TryGetValue returns false. Unlike the tables around it, this field is not readonly, so the
    /// whole dictionary can be replaced by assignment.
    /// </summary>
    public static Dictionary<NativeMethods.ESafeEraseMethode, List<Tuple<string, string>>> 
      MethodShortDescriptions = new Dictionary<NativeMethods.ESafeEraseMethode, List<Tuple<string, string>>>
                                {
                                  {
                                    NativeMethods.ESafeEraseMethode.Zeros,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodZerosShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodZerosShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed, Strings.MethodZerosShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Ones,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodOnesShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodOnesShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed, Strings.MethodOnesShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.RandomBitStream,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodRandomBitStreamShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodRandomBitStreamShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodRandomBitStreamShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Standard,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodStandardShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodStandardShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodStandardShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.DoD522022M,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodDoD522022MShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodDoD522022MShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodDoD522022MShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Bsi,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodBsiShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodBsiShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodBsiShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Tdea,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodTdeaShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodTdeaShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodTdeaShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.RandomAscii,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodRandomAsciiShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodRandomAsciiShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodRandomAsciiShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Aes128,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodAes128ShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodAes128ShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodAes128ShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Aes192,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodAes192ShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodAes192ShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodAes192ShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Aes256,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodAes256ShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodAes256ShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodAes256ShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.Aes256Twofish,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodAes256TwofishShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodAes256TwofishShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodAes256TwofishShortDescriptionSpeed)
                                    }
                                  },
                                  {
                                    NativeMethods.ESafeEraseMethode.IntelligentRewrite,
                                    new List<Tuple<string, string>>
                                    {
                                      new Tuple<string, string>(Strings.Overall, Strings.MethodIntelligentRewriteShortDescriptionOverall),
                                      new Tuple<string, string>(Strings.Safeness, Strings.MethodIntelligentRewriteShortDescriptionSafeness),
                                      new Tuple<string, string>(Strings.Speed,    Strings.MethodIntelligentRewriteShortDescriptionSpeed)
                                    }
                                  },
                                };

    /// <summary>
    /// Keys are culture names, both neutral ("de", "pt") and specific ("pt-BR", "zh-CN", "ja-JP"),
    /// and all twenty keys map to the same value. The default comparer is ordinal and
    /// case-sensitive, so a lookup must use exactly these spellings. "pt-br" or "ja" finds nothing,
    /// and any fallback from a specific culture to a neutral one has to be done by the caller.
    /// </summary>
    public static readonly Dictionary<string, string> DownloadLinks = new Dictionary<string, string>
                                                                      {
                                                                        {"en", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"de", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"pt-BR","https://download.example/safe-erase-9/silent.htm"},
                                                                        {"pt", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"nl", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"fr", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"es", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"it", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"zh-CN","https://download.example/safe-erase-9/silent.htm"},
                                                                        {"zh-TW","https://download.example/safe-erase-9/silent.htm"},
                                                                        {"ja-JP","https://download.example/safe-erase-9/silent.htm"},
                                                                        {"pl", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"sv", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"ru", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"ar", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"cs", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"fa", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"he", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"vi", "https://download.example/safe-erase-9/silent.htm"},
                                                                        {"hu", "https://download.example/safe-erase-9/silent.htm"}
                                                                      };

    /// <summary>
    /// Maps each of the fourteen methods to its long display name from Strings. The SolidErase
    /// entry uses Strings.Method_SolidErase, the same text Controller uses directly when a run is
    /// flagged as SolidErase. Controller reads this table by indexer only when that flag is off, so
    /// for such runs the method must be a key here. The names are stored once at initialization, so
    /// whatever Strings returns later, these stored texts stay as they were.
    /// </summary>
    public static readonly Dictionary<NativeMethods.ESafeEraseMethode, string> MethodTranslations = new Dictionary<NativeMethods.ESafeEraseMethode, string>
                                                                                                    {
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Zeros,
                                                                                                        Strings.MethodZerosLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.RandomBitStream,
                                                                                                        Strings.MethodRandomBitStreamLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Ones,
                                                                                                        Strings.MethodOnesLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Standard,
                                                                                                        Strings.MethodStandardLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.DoD522022M,
                                                                                                        Strings.MethodDoD522022MLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Bsi,
                                                                                                        Strings.MethodBsiLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Tdea,
                                                                                                        Strings.MethodTdeaLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.RandomAscii,
                                                                                                        Strings.MethodRandomAsciiLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Aes128,
                                                                                                        Strings.MethodAes128Long
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Aes192,
                                                                                                        Strings.MethodAes192Long
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Aes256,
                                                                                                        Strings.MethodAes256Long
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.Aes256Twofish,
                                                                                                        Strings.MethodAes256TwofishLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.IntelligentRewrite,
                                                                                                        Strings.MethodIntelligentRewriteLong
                                                                                                      },
                                                                                                      {
                                                                                                        NativeMethods.ESafeEraseMethode.SolidErase,
                                                                                                        Strings.Method_SolidErase
                                                                                                      }                           
                                                                                                    };

    /// <summary>
    /// Keys are the message texts themselves, so a lookup must use the same Strings value that was
    /// current at initialization. Each value is a list of string pairs. Most pairs have
    /// Strings.Ignore as Item1 and an action caption as Item2; ConfigurationException pairs
    /// NotifyMeAboutThis with CloseApplication, and SSDNotSupportedMethodTranslations pairs OK with
    /// an empty string. Because the instance is a MessageActionTable, repeated keys are skipped
    /// instead of throwing. SpecialIsTerminated, ProIsTerminated and ElegantIsTerminated appear
    /// twice and keep their first list (Ignore, Buy), not the later (Ignore, OK).
    /// </summary>
    public static Dictionary<string, List<Tuple<string, string>>> ActionsForMessages = new MessageActionTable
                                                                                       {
                                                                                         {
                                                                                           Strings.ConfigurationException,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.NotifyMeAboutThis,
                                                                                                                       Strings.CloseApplication)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.DateTimeHasNoWorldWideValidity,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.WorldWideAdjust)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.DriverNotInstalled,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Install)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.SpecialIsBeingTerminatedSoon,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Buy)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.SpecialIsTerminated,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Buy)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.ProIsBeingTerminatedSoon,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Buy)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.ProIsTerminated,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Buy)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.ElegantIsBeingTerminatedSoon,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Buy)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.ElegantIsTerminated,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Buy)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.LimitedNoLongerAccepted,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Buy)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.NoPrivileges,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.RunOnce),
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Restart),
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.NotifyMeAboutThis),
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.CloseApplication)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.InvalidRights,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.RunOnce),
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Restart),
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.NotifyMeAboutThis),
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.CloseApplication)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.DriverNotActive,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.RunOnce),
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Restart)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.BitLockerIsActive,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.Disable),
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.DeleteTasks)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.BitLockerRequired,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.NotifyMeAboutThis),
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.CloseApplication)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.InvalidFolderIsSelected,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.InvalidFileIsSelected,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.ConfigFileNotFound,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.NotifyMeAboutThis),
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.CloseApplication)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.FileFolderNotExisting,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.SpecialIsTerminated,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.ProIsTerminated,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.ElegantIsTerminated,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.EnableOverwriteModeFirst,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.EnableOverwriteModeSecond,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.PrivilegesShouldBeGranted,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.InvalidRightsTextbox,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.InformationIsDeletedFromHardDiskPermanently,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.InformationIsDeleteSelectedFileFromRecycleBin,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.RegistryKeyNotFound,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.RegistryNameNotFound,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore, Strings.OK)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.DeleteAllQuestionAnswerNote,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.ContinueAndSave)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.DriverIsNotRegisteredInRegistry,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.NotifyMeAboutThis),
                                                                                             new Tuple<string, string>(Strings.Ignore,
                                                                                                                       Strings.CloseApplication)
                                                                                           }
                                                                                         },
                                                                                         {
                                                                                           Strings.SSDNotSupportedMethodTranslations,
                                                                                           new List<Tuple<string, string>>
                                                                                           {
                                                                                             new Tuple<string, string>(Strings.OK, String.Empty)
                                                                                           }
                                                                                         }
                                                                                       };

    /// <summary>
    /// Evaluated on each access from Application.ProductName, which WinForms takes from the
    /// application's assembly information. Controller copies this value into every report.
    /// </summary>
    public static string ProductName => Application.ProductName;

    /// <summary>
    /// Lets the ActionsForMessages initializer list a key more than once: a C# collection
    /// initializer calls the Add method visible on the created type, which is the hiding Add below.
    /// That Add is declared with new rather than override. Any later Add made through a variable
    /// typed as Dictionary, such as the ActionsForMessages field itself, binds to Dictionary.Add
    /// and throws ArgumentException on a duplicate key.
    /// </summary>
    private sealed class MessageActionTable : Dictionary<string, List<Tuple<string, string>>>
    {
      /// <summary>
      /// The first value wins: a second Add with an existing key is ignored without notice, and the
      /// earlier list stays. For example, adding SpecialIsTerminated with (Ignore, Buy) and then
      /// with (Ignore, OK) leaves the Buy pair. A null key makes ContainsKey throw
      /// ArgumentNullException; during field initialization that surfaces as a
      /// TypeInitializationException on the first use of Constants.
      /// </summary>
      public new void Add(string key, List<Tuple<string, string>> value)
      {
        // The check runs before base.Add, so base.Add never sees a duplicate and never throws
        // ArgumentException on this path.
        if (!ContainsKey(key))
        {
          // base.Add is required here, because an unqualified Add inside this class would resolve
          // to this method and recurse.
          base.Add(key, value);
        }
      }
    }
    /// <summary>
    /// This field and the next two are fixed English literals rather than Strings values. They are
    /// mutable public fields, so other code can assign translated texts at runtime; until that
    /// happens, readers get the English text.
    /// </summary>
    public static string DiskEraseUseVerificationTranslation = "Use Verification";
    public static string DiskEraseDataGridViewRowOperationIsVerificationTranslationTrue = "on Verification";
    public static string DiskEraseDataGridViewRowOperationIsVerificationTranslationFalse = "on Erasing";
    /// <summary>
    /// GetExecutingAssembly returns the assembly that holds this code, not the entry assembly, so
    /// this is the library's file version even when another executable hosts it. If the attribute
    /// is missing, GetCustomAttribute returns null and reading Version throws
    /// NullReferenceException. Controller copies this value into every report.
    /// </summary>
    public static string AssemblyFileVersion => Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;
  }
}
