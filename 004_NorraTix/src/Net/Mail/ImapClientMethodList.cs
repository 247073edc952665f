/*
 * Looks up ImapClient methods by reflection and keeps each one in a static readonly MethodInfo, so
 * other code can call a chosen overload through MethodInfo.Invoke without searching again. The
 * lookups run in the type's static field initializers, before any field is first read. Each lookup
 * gives a method name and an exact list of parameter types, and that list is the only thing that
 * tells same-named overloads apart. Most lookups search public methods, while five pass
 * BindingFlags.Instance | BindingFlags.NonPublic to reach non-public instance overloads. Field
 * names often differ from the method they hold, so the string passed to GetMethod decides the
 * target.
 */
using System;
using System.IO;
using System.Reflection;

using NorraTix.Net.Sspi;

namespace NorraTix.Net.Mail {
    // Class containing available ImapClient methods.
    internal static class ImapClientMethodList {
        /// <summary>
        /// Holds the Noop overload that takes one int, not a parameterless one, so an Invoke
        /// through this field needs an argument array with exactly one boxed int.
        /// </summary>
        public static readonly MethodInfo CheckForServerNotification
            = typeof (ImapClient).GetMethod ("Noop", new[] {typeof (int)});

        /// <summary>
        /// Two-parameter Connect (string, int). The overload with a third SecurityMode parameter is
        /// held separately in ConnectSsl, because an exact type list matches exactly one overload.
        /// </summary>
        public static readonly MethodInfo Connect = typeof (ImapClient).GetMethod ("Connect",
                                                                                   new[] {
                                                                                         typeof (string), typeof (int)
                                                                                   });

        /// <summary>
        /// Same method name as Connect, with SecurityMode as a third parameter. The Invoke argument
        /// array must carry the string, the int and a SecurityMode value, in that order.
        /// </summary>
        public static readonly MethodInfo ConnectSsl = typeof (ImapClient).GetMethod ("Connect", new[] {
                                                                                             typeof (string),
                                                                                             typeof (int),
                                                                                             typeof (SecurityMode)
                                                                                       });

        /// <summary>
        /// The three CopyMessage overloads differ only in their first parameter type:
        /// ImapMessageIdSet here, int in CopyMessage1 and string in CopyMessage2. All three share
        /// the trailing string.
        /// </summary>
        public static readonly MethodInfo CopyMessage =
            typeof (ImapClient).GetMethod ("CopyMessage", new[] {
                                                                    typeof (ImapMessageIdSet), typeof (string)
                                                                });

        /// <summary>
        /// int-first overload of CopyMessage. Reflection does not convert a string argument to int,
        /// so passing a string where the int belongs makes Invoke throw ArgumentException.
        /// </summary>
        public static readonly MethodInfo CopyMessage1 = typeof (ImapClient).GetMethod ("CopyMessage",
                                                                                        new[] {
                                                                                              typeof (int),
                                                                                              typeof (string)
                                                                                        });

        /// <summary>
        /// string-first CopyMessage. The exact typeof(string) in the lookup array is what selects
        /// this overload over the int one.
        /// </summary>
        public static readonly MethodInfo CopyMessage2 = typeof (ImapClient).GetMethod ("CopyMessage", new[] {
                                                                                              typeof (string),
                                                                                              typeof (string)
                                                                                        });

        /// <summary>
        /// The field is named CreateFolder but is bound to CreateMailbox(string). Callers must pass
        /// the single string argument that method expects.
        /// </summary>
        public static readonly MethodInfo CreateFolder = typeof (ImapClient).GetMethod ("CreateMailbox",
                                                                                        new[] {typeof (string)});

        /// <summary>
        /// The field is named DeleteFolder but is bound to DeleteMailbox(string), with one string
        /// argument.
        /// </summary>
        public static readonly MethodInfo DeleteFolder = typeof (ImapClient).GetMethod ("DeleteMailbox",
                                                                                        new[] {typeof (string)});

        /// <summary>
        /// The DeleteMessage overloads follow the same pattern as CopyMessage: ImapMessageIdSet
        /// here, int in DeleteMessage1 and string in DeleteMessage2, each as the only parameter.
        /// </summary>
        public static readonly MethodInfo DeleteMessage =
            typeof (ImapClient).GetMethod ("DeleteMessage", new[] {
                                                                      typeof (ImapMessageIdSet)
                                                                  });

        /// <summary>
        /// int overload of DeleteMessage, invoked with one boxed int.
        /// </summary>
        public static readonly MethodInfo DeleteMessage1 = typeof (ImapClient).GetMethod ("DeleteMessage", new[] {
                                                                                                 typeof (int)
                                                                                           });

        /// <summary>
        /// string overload of DeleteMessage, invoked with one string.
        /// </summary>
        public static readonly MethodInfo DeleteMessage2 = typeof (ImapClient).GetMethod ("DeleteMessage", new[] {
                                                                                                 typeof (string)
                                                                                           });

        /// <summary>
        /// An empty Type array matches only a parameterless Disconnect. Invoke accepts either null
        /// or an empty array for its arguments.
        /// </summary>
        public static readonly MethodInfo Disconnect = typeof (ImapClient).GetMethod ("Disconnect", new Type[0]);

        /// <summary>
        /// MailboxExists takes one string, and Invoke returns its result boxed as object.
        /// </summary>
        public static readonly MethodInfo MailboxExists =
            typeof (ImapClient).GetMethod ("MailboxExists", new[] {typeof (string)});

        /// <summary>
        /// The field is named GetFolderInfo but is bound to GetMailboxInfo(string).
        /// </summary>
        public static readonly MethodInfo GetFolderInfo =
            typeof (ImapClient).GetMethod ("GetMailboxInfo", new[] {typeof (string)});

        /// <summary>
        /// ListMailboxes (string, bool, bool). Both trailing parameters are bool, so swapping them
        /// in the Invoke array raises no error and only changes meaning.
        /// </summary>
        public static readonly MethodInfo ListMailboxes = typeof (ImapClient).GetMethod ("ListMailboxes",
                                                                                         new[] {
                                                                                               typeof (string),
                                                                                               typeof (bool),
                                                                                               typeof (bool)
                                                                                         });

        /// <summary>
        /// Public DownloadMailMessage taking an int. GetMessageInfo and GetMessageInfo1 target the
        /// same method name, but in non-public overloads that add an ImapMessageListOption.
        /// </summary>
        public static readonly MethodInfo GetMailMessage =
            typeof (ImapClient).GetMethod ("DownloadMailMessage", new[] {typeof (int)});

        /// <summary>
        /// string counterpart of GetMailMessage, also a public DownloadMailMessage overload.
        /// </summary>
        public static readonly MethodInfo GetMailMessage1 =
            typeof (ImapClient).GetMethod ("DownloadMailMessage", new[] {typeof (string)});

        /// <summary>
        /// First of eight DownloadMessage overloads. Their leading pair is int or string followed
        /// by Stream or string, and each "Part" field appends a long and an int to the same pair.
        /// This one is (int, Stream).
        /// </summary>
        public static readonly MethodInfo GetMessage0 = typeof (ImapClient).GetMethod ("DownloadMessage",
                                                                                       new[] {
                                                                                             typeof (int),
                                                                                             typeof (Stream)
                                                                                       });

        /// <summary>
        /// (int, Stream) plus trailing long and int. The long must be boxed as a long, not an int,
        /// or Invoke rejects the argument.
        /// </summary>
        public static readonly MethodInfo GetMessage0Part = typeof (ImapClient).GetMethod ("DownloadMessage",
                                                                                           new[] {
                                                                                                 typeof (int),
                                                                                                 typeof (Stream),
                                                                                                 typeof (long),
                                                                                                 typeof (int)
                                                                                           });

        /// <summary>
        /// (string, Stream) overload of DownloadMessage.
        /// </summary>
        public static readonly MethodInfo GetMessage1 = typeof (ImapClient).GetMethod ("DownloadMessage",
                                                                                       new[] {
                                                                                             typeof (string),
                                                                                             typeof (Stream)
                                                                                       });

        /// <summary>
        /// (string, Stream, long, int) overload of DownloadMessage, the "Part" form of GetMessage1.
        /// </summary>
        public static readonly MethodInfo GetMessage1Part = typeof (ImapClient).GetMethod ("DownloadMessage",
                                                                                           new[] {
                                                                                                 typeof (string),
                                                                                                 typeof (Stream),
                                                                                                 typeof (long),
                                                                                                 typeof (int)
                                                                                           });

        /// <summary>
        /// (int, string) overload of DownloadMessage. Its second parameter is a string rather than
        /// a Stream.
        /// </summary>
        public static readonly MethodInfo GetMessage2 = typeof (ImapClient).GetMethod ("DownloadMessage",
                                                                                       new[] {
                                                                                             typeof (int),
                                                                                             typeof (string)
                                                                                       });

        /// <summary>
        /// (int, string, long, int) overload of DownloadMessage, the "Part" form of GetMessage2.
        /// </summary>
        public static readonly MethodInfo GetMessage2Part = typeof (ImapClient).GetMethod ("DownloadMessage", new[] {
                                                                                                 typeof (int),
                                                                                                 typeof (string),
                                                                                                 typeof (long),
                                                                                                 typeof (int)
                                                                                           });

        /// <summary>
        /// (string, string) overload of DownloadMessage. Both parameters are strings, so their
        /// order in the Invoke array is not checked by type.
        /// </summary>
        public static readonly MethodInfo GetMessage3 = typeof (ImapClient).GetMethod ("DownloadMessage",
                                                                                       new[] {
                                                                                             typeof (string),
                                                                                             typeof (string)
                                                                                       });

        /// <summary>
        /// (string, string, long, int) overload of DownloadMessage, the "Part" form of GetMessage3.
        /// </summary>
        public static readonly MethodInfo GetMessage3Part = typeof (ImapClient).GetMethod ("DownloadMessage", new[] {
                                                                                                 typeof (string),
                                                                                                 typeof (string),
                                                                                                 typeof (long),
                                                                                                 typeof (int)
                                                                                           });

        /// <summary>
        /// DownloadMessageHeaders (int, Stream). Its string-first sibling is held in
        /// GetMessageHeaders1.
        /// </summary>
        public static readonly MethodInfo DownloadMessageHeaders = typeof (ImapClient).GetMethod ("DownloadMessageHeaders",
                                                                                                  new[] { 
                                                                                                       typeof (int),
                                                                                                       typeof (Stream)
                                                                                        });

        /// <summary>
        /// DownloadMessageHeaders (string, Stream).
        /// </summary>
        public static readonly MethodInfo GetMessageHeaders1 = typeof (ImapClient).GetMethod ("DownloadMessageHeaders",
                                                                                             new[] { 
                                                                                                       typeof (string),
                                                                                                       typeof (Stream)
                                                                                        });

        /// <summary>
        /// A non-public instance DownloadMailMessage (int, ImapMessageListOption) that the public
        /// lookups cannot see. Invoke needs a non-null ImapClient target, because a null target for
        /// an instance method throws TargetException.
        /// </summary>
        public static readonly MethodInfo GetMessageInfo =
            typeof (ImapClient).GetMethod ("DownloadMailMessage", BindingFlags.Instance | BindingFlags.NonPublic, null,
                                           new[] {
                                                     typeof (int), typeof (ImapMessageListOption)
                                                 }, null);

        /// <summary>
        /// string counterpart of GetMessageInfo, found with the same non-public instance binding
        /// flags.
        /// </summary>
        public static readonly MethodInfo GetMessageInfo1 =
            typeof (ImapClient).GetMethod ("DownloadMailMessage", BindingFlags.Instance | BindingFlags.NonPublic, null,
                                           new[] {
                                                     typeof (string), typeof (ImapMessageListOption)
                                                 }, null);

        /// <summary>
        /// Non-public ListMessages (ImapMessageIdSet, ImapMessageListOption). GetMessageList1 and
        /// FindMessages hold the overloads with one and three parameters.
        /// </summary>
        public static readonly MethodInfo GetMessageList =
            typeof (ImapClient).GetMethod ("ListMessages", BindingFlags.Instance | BindingFlags.NonPublic, null,
                                           new[] {
                                                     typeof (ImapMessageIdSet), typeof (ImapMessageListOption)
                                                 }, null);

        /// <summary>
        /// Non-public ListMessages taking only an ImapMessageListOption.
        /// </summary>
        public static readonly MethodInfo GetMessageList1 =
            typeof (ImapClient).GetMethod ("ListMessages", BindingFlags.Instance | BindingFlags.NonPublic, null,
                                           new[] {typeof (ImapMessageListOption)}, null);

        /// <summary>
        /// Authenticate (string, string, MailClientAuthenticationMethod). Login1 and LoginGssApi
        /// hold the other Authenticate overloads, which differ in count and types.
        /// </summary>
        public static readonly MethodInfo Login =
            typeof (ImapClient).GetMethod ("Authenticate", new[] {typeof (string), typeof (string), typeof (MailClientAuthenticationMethod)});

        /// <summary>
        /// Authenticate overload whose only parameter is a MailClientAuthenticationMethod.
        /// </summary>
        public static readonly MethodInfo Login1 = typeof (ImapClient).GetMethod ("Authenticate",
                                                                                  new[] {
                                                                                        typeof (MailClientAuthenticationMethod)
                                                                                  });

        /// <summary>
        /// Uses the GetMethod overload that also takes a ParameterModifier array. With null it
        /// searches public methods by exact types, like the two-argument form, and finds
        /// Authenticate (SspiAuthenticationMethod, string, string, string).
        /// </summary>
        public static readonly MethodInfo LoginGssApi = typeof (ImapClient).GetMethod ("Authenticate",
                                                                                       new[] {
                                                                                              typeof (
                                                                                              NorraTix.Net.Sspi.
                                                                                              SspiAuthenticationMethod),
                                                                                              typeof (string),
                                                                                              typeof (string),
                                                                                              typeof (string)
                                                                                        }, null);

        /// <summary>
        /// Parameterless Purge.
        /// </summary>
        public static readonly MethodInfo Purge = typeof (ImapClient).GetMethod ("Purge", new Type[0]);

        /// <summary>
        /// Parameterless public ReadResponse. Invoke returns its result boxed as object.
        /// </summary>
        public static readonly MethodInfo ReadResponse = typeof (ImapClient).GetMethod ("ReadResponse", new Type[0]);

        /// <summary>
        /// The field is named RenameFolder but is bound to RenameMailbox(string, string). The two
        /// strings are positional, so their order in the Invoke array decides which name is which.
        /// </summary>
        public static readonly MethodInfo RenameFolder = typeof (ImapClient).GetMethod ("RenameMailbox", new[] {
                                                                                                typeof (string),
                                                                                                typeof (string)
                                                                                        });

        /// <summary>
        /// Third non-public ListMessages overload, which adds an ImapCriterion[]. The criteria
        /// array goes into the Invoke argument array as one element, not spread out.
        /// </summary>
        public static readonly MethodInfo FindMessages = typeof (ImapClient).GetMethod ("ListMessages",
                                                                                        BindingFlags.Instance |
                                                                                        BindingFlags.NonPublic, null,
                                                                                        new[] {
                                                                                              typeof (ImapMessageIdSet),
                                                                                              typeof (
                                                                                              ImapMessageListOption),
                                                                                              typeof (ImapCriterion[])
                                                                                        }, null);

        /// <summary>
        /// Select (string, bool), called with one string and one boxed bool.
        /// </summary>
        public static readonly MethodInfo Select = typeof (ImapClient).GetMethod ("Select",
                                                                                  new[] {
                                                                                        typeof (string), typeof (bool)
                                                                                  });

        /// <summary>
        /// SendCommand (string, object[]). Reflection does not gather loose values into the second
        /// parameter, so the Invoke array must be shaped like new object[] { text, new object[] {
        /// a, b } }.
        /// </summary>
        public static readonly MethodInfo SendCommand = typeof (ImapClient).GetMethod ("SendCommand", new[] {
                                                                                           typeof (string),
                                                                                           typeof (object[])
                                                                                     });

        /// <summary>
        /// Flag (ImapMessageIdSet, ImapFlagModifier, ImapMessageFlags). Each enum argument must be
        /// boxed as its own enum type.
        /// </summary>
        public static readonly MethodInfo Flag = typeof (ImapClient).GetMethod ("Flag",
                                                                                new[] {
                                                                                      typeof (ImapMessageIdSet),
                                                                                      typeof (ImapFlagModifier),
                                                                                      typeof (ImapMessageFlags)
                                                                                });

        /// <summary>
        /// UploadMessage overloads share a leading string and a trailing ImapMessageFlags, and
        /// differ only in the middle type. This one takes a MailMessage.
        /// </summary>
        public static readonly MethodInfo UploadMessage1 =
            typeof (ImapClient).GetMethod ("UploadMessage", new[] {
                                                                      typeof (string), typeof (MailMessage),
                                                                      typeof (ImapMessageFlags)
                                                                  });

        /// <summary>
        /// UploadMessage with a Stream as the middle parameter.
        /// </summary>
        public static readonly MethodInfo UploadMessage3 =
            typeof (ImapClient).GetMethod ("UploadMessage", new[] {
                                                                      typeof (string), typeof (Stream),
                                                                      typeof (ImapMessageFlags)
                                                                  });

        /// <summary>
        /// UploadMessage with a string as the middle parameter, so it has two string parameters
        /// that are told apart only by position.
        /// </summary>
        public static readonly MethodInfo UploadMessage4 =
            typeof (ImapClient).GetMethod ("UploadMessage", new[] {
                                                                      typeof (string), typeof (string),
                                                                      typeof (ImapMessageFlags)
                                                                  });

        /// <summary>
        /// UploadRawMessage (string, Stream, ImapMessageFlags, MailDateTime), which has one more
        /// trailing parameter than the UploadMessage overloads.
        /// </summary>
        public static readonly MethodInfo UploadRawMessage = typeof (ImapClient).GetMethod ("UploadRawMessage",
                                                                                            new[] {
                                                                                                  typeof (string),
                                                                                                  typeof (Stream),
                                                                                                  typeof (
                                                                                                  ImapMessageFlags),
                                                                                                  typeof (MailDateTime)
                                                                                            });

        /// <summary>
        /// Subscribe takes one string. Unsubscribe below has the same shape.
        /// </summary>
        public static readonly MethodInfo Subscribe = typeof (ImapClient).GetMethod ("Subscribe", new[] {
                                                                                                typeof (string)
                                                                                     });

        /// <summary>
        /// The UndeleteMessage overloads mirror DeleteMessage: ImapMessageIdSet here, int and
        /// string in the next two fields.
        /// </summary>
        public static readonly MethodInfo UndeleteMessage =
            typeof (ImapClient).GetMethod ("UndeleteMessage", new[] {
                                                                        typeof (ImapMessageIdSet)
                                                                    });

        /// <summary>
        /// int overload of UndeleteMessage.
        /// </summary>
        public static readonly MethodInfo UndeleteMessage1 = typeof (ImapClient).GetMethod ("UndeleteMessage", new[] {
                                                                                                   typeof (int)
                                                                                             });

        /// <summary>
        /// string overload of UndeleteMessage.
        /// </summary>
        public static readonly MethodInfo UndeleteMessage2 = typeof (ImapClient).GetMethod ("UndeleteMessage", new[] {
                                                                                                   typeof (string)
                                                                                             });

        /// <summary>
        /// The field is named UnselectFolder but is bound to Deselect(bool), which needs one boxed
        /// bool argument.
        /// </summary>
        public static readonly MethodInfo UnselectFolder = typeof (ImapClient).GetMethod ("Deselect",
                                                                                          new[] {
                                                                                                typeof (bool)
                                                                                          });

        /// <summary>
        /// Unsubscribe takes one string.
        /// </summary>
        public static readonly MethodInfo Unsubscribe = typeof (ImapClient).GetMethod ("Unsubscribe", new[] {
                                                                                                  typeof (string)
                                                                                        });
    }
}
