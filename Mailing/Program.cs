/*
 * Command-line entry point: the first argument picks the report and the last one names a file of
 * recipient addresses. SZO takes one date, builds the PDF for furnaces 1–50 and mails it. NTC1
 * takes a start date and an end date, writes the text list and mails it. Dates are given as
 * year.month.day. The attachment paths built here must match those produced by CreatePDF.Print and
 * GenNTC1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace Mailing
{
    class Program
    {
        static void Main(string[] args)
        {
            // The mode and the recipient list at least.
            if (args.Length < 2)
            {
                Console.WriteLine("Need params.");
                return;
            }

            // Проверка данных для рассылки
            var mails = new List<string>();
            // The list is read before the mode is checked, so an unreadable path ends the program
            // with an exception in any mode.
            string[] lines = File.ReadAllLines(args.Last());
            foreach (string line in lines)
            {
                // Every space-separated word that MailAddress accepts is kept lower-cased and only
                // once. Other words are skipped, so a line may mix names and addresses.
                string[] words = line.Split(' ');
                foreach (string word in words)
                {
                    try
                    {
                        _ = new MailAddress(word.ToLower());
                        if(!mails.Contains(word.ToLower()))
                            mails.Add(word.ToLower());
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            // Проверка агрументов
            switch (args[0])
            {
                // An unknown mode exits without a message, after the list has already been read.
                default: return;
                case "SZO":
                    // Mode, date and list make exactly three arguments.
                    if (args.Length != 3)
                    {
                        Console.WriteLine("Wrong format");
                        Console.WriteLine("Example: Maling SZO 2020.07.14 /mail.list");
                        break;
                    }
                    else
                    {
                        // Создание отчёта PDF
                        // Создание рассылки
                        DateTime date = DateTime.Now;
                        try
                        {
                            // Splitting on '.' gives year, month and day. Too few parts, a
                            // non-number or an impossible date all land in the catch and end the
                            // mode.
                            var tokens = args[1].Split('.');
                            date = new DateTime(Convert.ToInt32(tokens[0]), Convert.ToInt32(tokens[1]), Convert.ToInt32(tokens[2]));
                        }
                        catch
                        {
                            Console.WriteLine("Wrong format data");
                            Console.WriteLine("Example: 2020.07.14");
                            break;
                        }
                        // The day window runs from 00:00:00.000 to 23:59:59.999.
                        DateTime timeStart = new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, 0);
                        DateTime timeEnd = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, 999);

                        var works = new List<List<SZOWork>>();
                        // Furnaces 1 to 50 are added in order, so list index i-1 belongs to
                        // furnace i, matching the i+1 numbering in PDFSZO.
                        for (ushort i = 1; i <= 50; i++)
                            works.Add(CollectData.GetSZOWorks(timeStart, timeEnd, i));

                        CreatePDF.PDFSZO(works, timeStart);
                        // Same naming scheme as CreatePDF.Print with type "SZO".
                        string file = Directory.GetCurrentDirectory() + $"/SZO/{date.ToString("yyyy-MM-dd")}.pdf";
                        // Each distinct address gets its own message; an empty list sends nothing.
                        foreach (string to in mails)
                            Mailing.SendMail(new MailAddress(to), file);
                        break;
                    }
                case "NTC1":
                    // Mode, two dates and list make exactly four arguments.
                    if(args.Length != 4)
                    {
                        Console.WriteLine("Wrong format");
                        Console.WriteLine("Example: Maling NTC1 2020.07.07 2020.07.14 /mail.list");
                        break;
                    }
                    else
                    {
                        // These seven-day defaults are always overwritten when parsing succeeds,
                        // and they go unused when it fails, because failure leaves the switch.
                        DateTime startDate = DateTime.Now.AddDays(-7);
                        DateTime endDate = DateTime.Now;
                        try
                        {
                            var tokens = args[1].Split('.');
                            startDate = new DateTime(Convert.ToInt32(tokens[0]), Convert.ToInt32(tokens[1]), Convert.ToInt32(tokens[2]));
                            tokens = args[2].Split('.');
                            endDate = new DateTime(Convert.ToInt32(tokens[0]), Convert.ToInt32(tokens[1]), Convert.ToInt32(tokens[2]));
                        }
                        catch
                        {
                            Console.WriteLine("Wrong format data");
                            Console.WriteLine("Example: 2020.07.14");
                            break;
                        }

                        GenNTC1.GetNTC1(startDate, endDate);
                        
                        // Same naming scheme as GenNTC1. The file may not exist, which
                        // SendMailNTC1 tolerates.
                        string file = Directory.GetCurrentDirectory() + $"/NTC1/" + startDate.ToString("yyyyMMdd") + "-" + endDate.ToString("yyyyMMdd") + ".txt";
                        foreach (string to in mails)
                            Mailing.SendMailNTC1(new MailAddress(to), file);
                        
                        break;
                    }
            }
        }
    }
}
