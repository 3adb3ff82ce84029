// The host's part, for trying the library from a terminal. Reads commands from standard input, one a
// line, and prints what each returns:
//   bot[:name] <Member> <arguments...>       ClassBot
//   client[:name] <Member> <arguments...>    ClassClient
//   <kind>[:name] <Property>=<value>         sets a property
//   dialog <text>                            types into the open sign-in dialog and presses its button
// Arguments: numbers, true/false, "quoted text", @last (the last message that instance's
// GetReceivedMessage returned), label=data;label=data (buttons, or a name=id list of chats).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Telegram;

/// <summary>
/// Commands are parsed on the main thread and run one at a time on a worker thread, so a dialog
/// line can still be read while a call waits on a sign-in dialog.
/// </summary>
public static class Program
{
    private class Instance
    {
        public object Target;
        public object Last;
    }

    /// <summary>
    /// Keyed by the whole first word, so bot, bot:a and bot:b are three separate instances. Only
    /// the worker thread touches it.
    /// </summary>
    private static readonly Dictionary<string, Instance> Instances = new Dictionary<string, Instance>();
    /// <summary>
    /// Dialogs already filled in, so two dialog lines never type into the same form.
    /// </summary>
    private static readonly HashSet<Form> Answered = new HashSet<Form>();

    public static void Main()
    {
        // Unbounded queue from the reading thread to the worker. CompleteAdding at the end of
        // input lets the worker's loop run out.
        var commands = new BlockingCollection<List<string>>();
        var worker = new Thread(() =>
        {
            foreach (var words in commands.GetConsumingEnumerable())
                Run(words);
        });
        worker.Start();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Quoted text becomes one word without its quotes. For example, bot SendMessage 5 "hi
            // there" gives bot, SendMessage, 5 and hi there. Blank lines and lines starting with #
            // are skipped.
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (words.Count == 0 || words[0].StartsWith("#"))
                continue;
            // Answered here, not in turn, because the command that opened the dialog is still running.
            if (words[0] == "dialog")
                Answer(string.Join(" ", words.Skip(1)));
            else
                commands.Add(words);
        }
        commands.CompleteAdding();
        worker.Join();
        // Exit instead of returning, so the process ends even while other foreground threads are
        // still running.
        Environment.Exit(0);
    }

    private static void Answer(string text)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 100 ms for up to 60 s, so a dialog line typed before its form shows up still
        // reaches it.
        while (watch.Elapsed.TotalSeconds < 60)
        {
            Form form;
            lock (Answered)
                form = Application.OpenForms.OfType<FormUserAuthorized>().FirstOrDefault(f => f.Visible && !Answered.Contains(f));
            if (form != null)
            {
                Answered.Add(form);
                // Runs on the form's UI thread and searches only its direct child controls. The
                // first enabled TextBox gets the text, and the first enabled Button other than
                // CancelButton is clicked.
                form.Invoke(new Action(() =>
                {
                    form.Controls.OfType<TextBox>().First(t => t.Enabled).Text = text;
                    form.Controls.OfType<Button>().First(b => b.Enabled && b != form.CancelButton).PerformClick();
                }));
                return;
            }
            Thread.Sleep(100);
        }
        Console.WriteLine("No sign-in dialog is open");
    }

    private static void Run(List<string> words)
    {
        try
        {
            string[] kind = words[0].Split(':');
            // A new instance is stored only when the kind is bot or client and a member word
            // follows.
            if (!Instances.TryGetValue(words[0], out Instance instance))
            {
                object target = kind[0] == "bot" ? new ClassBot() : kind[0] == "client" ? (object)new ClassClient() : null;
                if (target == null || words.Count < 2)
                    throw new ArgumentException("Commands start with bot or client, then a member");
                Instances[words[0]] = instance = new Instance { Target = target };
            }
            Type type = instance.Target.GetType();
            string[] member = words[1].Split(new[] { '=' }, 2);
            string[] args = words.Skip(2).ToArray();

            PropertyInfo property = type.GetProperty(member[0]);
            // Name=value sets the property, and a bare property name reads it. A property name
            // followed by arguments falls through to the method lookup.
            if (property != null && member.Length == 2)
            {
                property.SetValue(instance.Target, Convert(member[1], property.PropertyType, instance));
                Console.WriteLine("OK");
                return;
            }
            if (property != null && args.Length == 0)
            {
                Print(property.GetValue(instance.Target));
                return;
            }

            // Only name and parameter count are matched, so among overloads with the same count
            // the first one GetMethods returns wins.
            MethodInfo method = type.GetMethods().FirstOrDefault(m => m.Name == member[0] && m.GetParameters().Length == args.Length)
                ?? throw new ArgumentException($"{type.Name} has no {member[0]} with {args.Length} arguments");
            var parameters = method.GetParameters();
            object result = method.Invoke(instance.Target, args.Select((a, i) => Convert(a, parameters[i].ParameterType, instance)).ToArray());
            if (result is BotMessage || result is ClientMessage)
                instance.Last = result;
            if (method.ReturnType == typeof(void))
                Console.WriteLine("OK");
            else
                Print(result);
        }
        catch (Exception ex)
        {
            // Invoke wraps the method's own exception in a TargetInvocationException, so the inner
            // message is shown. A failure ends only this command.
            Console.WriteLine("ERROR: " + (ex.InnerException ?? ex).Message);
        }
    }

    private static object Convert(string arg, Type type, Instance instance)
    {
        if (arg == "@last")
            return instance.Last;
        if (type == typeof(object) || type == typeof(Dictionary<string, long>))
        {
            var pairs = arg.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2));
            if (type == typeof(object))
                return pairs.ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : p[0]);
            return pairs.ToDictionary(p => p[0], p => long.Parse(p[1]));
        }
        return System.Convert.ChangeType(arg, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A chat list prints one line per chat, adding user name and phone only for private chats. A
    /// TLResult whose text and message are both empty prints OK.
    /// </summary>
    private static void Print(object value)
    {
        if (value is TLResult result)
        {
            string text = (result.ToString() + " " + result.Message).Trim();
            Console.WriteLine(text.Length > 0 ? text : "OK");
        }
        else if (value is IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary)
                Console.WriteLine($"{entry.Key} = {entry.Value}");
        }
        else if (value is IEnumerable<ClientChat> chats)
        {
            foreach (var chat in chats)
                Console.WriteLine(chat.IsPrivate ? $"{chat.Id} - {chat.Title} - @{chat.UserName} - {chat.PhoneNumber}" : $"{chat.Id} - {chat.Title}");
        }
        else
        {
            Console.WriteLine(value?.ToString() ?? "null");
        }
    }
}
