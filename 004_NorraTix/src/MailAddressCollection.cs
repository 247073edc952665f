/*
 * Holds an ordered list of mail addresses and turns it to and from header text. Parsing goes
 * through a HeaderReader: the private constructor skips separators, reads one address at a time
 * with MailAddress.FromReader, and stores each through AddAddress until the reader is at its end.
 * ToString and Encode both join the addresses with a comma and a space. AddAddress and the indexer
 * setter reject null before storing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

using NorraTix.Net.Mail;

[Serializable]
internal sealed class MailAddressCollection : MailHeaderValueCollection, IEnumerable<MailAddress>
{
  public MailAddressCollection() : base(typeof(MailAddress))
  {
  }


  private MailAddressCollection(HeaderReader reader)
    : this()
  {
    while (true)
    {
      // Separators are skipped before the end check, so trailing commas or semicolons end the loop
      // instead of starting another address read.
      reader.SkipChars(new char[] { ',', ';', '<' });
      if (reader.IsAtEnd())
      {
        break;
      }
      MailAddress address = MailAddress.FromReader(reader);
      AddAddress(address);
    }
  }


  internal static IAddressCollection FromReader(HeaderReader reader)
  {
    return new MailAddressCollection(reader);
  }


  private MailAddressCollection(SerializationInfo info, StreamingContext context)
    : base(info, context)
  {
  }


  IEnumerator<MailAddress> IEnumerable<MailAddress>.GetEnumerator()
  {
    // Wraps the base collection's untyped enumerator so generic enumeration yields MailAddress
    // items.
    return EnumeratorAdapter.Create<MailAddress>(GetEnumerator());
  }


  public override string ToString()
  {
    StringBuilder builder = new StringBuilder();
    // The flag puts the separator only between items, so two addresses give "a, b" and an empty
    // collection gives an empty string.
    bool first = true;
    foreach (MailAddress current in this)
    {
      if (!first)
      {
        builder.Append(", ");
      }
      first = false;
      builder.Append(current.ToString());
    }
    return builder.ToString();
  }


  public int AddAddress(MailAddress address)
  {
    if (address == null)
    {
      throw new ArgumentNullException("url");
    }
    return base.Add(address);
  }


  public void CopyAddressesTo(MailAddress[] array, int index)
  {
    CopyTo(array, index);
  }


  public override void Encode(TextWriter writer)
  {
    if (writer == null)
    {
      throw new ArgumentNullException("writer");
    }
    bool first = true;
    foreach (MailAddress current in this)
    {
      if (!first)
      {
        writer.Write(",");
        writer.Write(' ');
      }
      first = false;
      // Each address writes its own encoded form straight to the writer, rather than its ToString
      // text.
      current.Encode(writer);
    }
  }


  public static MailAddressCollection FromAddress(MailAddress address)
  {
    if (address == null)
    {
      throw new ArgumentNullException("url");
    }
    MailAddressCollection collection = new MailAddressCollection();
    collection.AddAddress(address);
    return collection;
  }


  public static MailAddressCollection Parse(string text)
  {
    if (text == null)
    {
      throw new ArgumentNullException("urls");
    }
    return new MailAddressCollection(new HeaderReader(text));
  }


  /// <summary>
  /// Hides the base indexer so that reads come back typed as MailAddress.
  /// </summary>
  public new MailAddress this[int index]
  {
    get
    {
      return (MailAddress)base[index];
    }
    set
    {
      if (value == null)
      {
        throw new ArgumentNullException("value");
      }
      base[index] = value;
    }
  }
}
