/*
 * Exercises the update path without a window. VerifyUpdate calls Main with --verify-update and
 * returns the exit code and the captured console text, usually a "checked=…; restored=…;
 * missing=…; settings=…" summary or a single refusal message. Update calls the private UpdateAsync
 * directly to choose between a quick and a full check and returns its result object. Each test
 * starts a fresh Site with three published files and an empty client folder, and some tests change
 * the manifest by writing flags.json first.
 */
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class UpdateTests
{
    static string VerifyUpdate(string folder, int exitCode)
    {
        // Output and errors go to one writer, so the returned text is whatever Main printed. The
        // finally block restores both streams even when the exit code assertion fails.
        TextWriter output = Console.Out, errors = Console.Error;
        StringWriter written = new StringWriter();
        Console.SetOut(written);
        Console.SetError(written);
        try { Assert.Equal(exitCode, Launcher.Call("Main", null, new object[] { new[] { "--verify-update", folder } })); }
        finally
        {
            Console.SetOut(output);
            Console.SetError(errors);
        }
        return written.ToString().Trim();
    }

    static object Update(string folder, bool fullCheck)
    {
        // UpdateProgress is a private nested type, so an empty Action<UpdateProgress> is built as
        // an expression tree instead of written as a lambda.
        Type progress = Launcher.Program.GetNestedType("UpdateProgress", System.Reflection.BindingFlags.NonPublic);
        Delegate ignore = Expression.Lambda(typeof(Action<>).MakeGenericType(progress), Expression.Empty(),
            Expression.Parameter(progress)).Compile();
        Task task = (Task)Launcher.Call("UpdateAsync", null, folder, fullCheck, ignore, CancellationToken.None);
        // GetResult rethrows a failure directly instead of wrapped in AggregateException. Result
        // is read by reflection because the task's result type cannot be named here.
        task.GetAwaiter().GetResult();
        return task.GetType().GetProperty("Result").GetValue(task);
    }

    [Fact]
    public void VerifyUpdateRestoresMissingAndChangedFilesOnce()
    {
        using (Site site = new Site())
        {
            // The client starts with only a changed giran.unr: two files are missing and one
            // differs, so restored=3. The second run finds everything matching and restores 0.
            Launcher.Write(Path.Combine(site.Client, "maps", "giran.unr"), "changed");
            Assert.Equal("checked=3; restored=3; missing=0; settings=0", VerifyUpdate(site.Client, 0));
            Assert.Equal(File.ReadAllText(Path.Combine(site.Published, "maps", "giran.unr")),
                File.ReadAllText(Path.Combine(site.Client, "maps", "giran.unr")));
            Assert.Equal("checked=3; restored=0; missing=0; settings=0", VerifyUpdate(site.Client, 0));

            Launcher.UseKey(Launcher.PublisherKey);
            Assert.Equal("Подпись списка обновлений не совпадает.", VerifyUpdate(site.Client, 1));
        }
    }

    [Theory]
    [InlineData("{'maps/giran.unr':{'Sha256':'GIRAN'}}", "Некорректная запись обновления.")]
    [InlineData("{'maps/giran.unr':{'Path':'../giran.unr'}}", "Недопустимый путь в списке обновлений.")]
    [InlineData("{'maps/giran.unr':{'Path':'maps/CON.unr'}}", "Недопустимый путь в списке обновлений.")]
    [InlineData("{'maps/giran.unr':{'Path':'system/connect.ini'}}", "Повторяющийся или служебный путь в обновлении.")]
    [InlineData("{'system/connect.ini':{'Path':'system/connect.txt'}}", "В списке файлов отсутствуют клиент или настройки подключения.")]
    [InlineData("{'system/L2.exe':{'Path':'system/L1.exe'}}", "В списке файлов отсутствуют клиент или настройки подключения.")]
    [InlineData("{'maps/giran.unr':{'Remote':false}}", "На сервере опубликован неполный список файлов клиента.")]
    [InlineData("{'maps/giran.unr':{'Bytes':100}}", "Сервер прислал файл больше заявленного размера.")]
    [InlineData("{'maps/giran.unr':{'Bytes':70001}}", "Контрольная сумма не совпадает для maps/giran.unr")]
    public void BadEntriesAndDownloadsAreRefusedAndLeaveNoFile(string flags, string message)
    {
        using (Site site = new Site())
        {
            // Single quotes become double quotes to make valid JSON. Portal then merges these
            // fields into one manifest entry; for example, Bytes 100 is less than the 70000 bytes
            // served, and 70001 ends in the checksum message instead.
            Launcher.Write(site.Flags, flags.Replace('\'', '"'));
            Assert.Equal(message, VerifyUpdate(site.Client, 1));
            // Passes if maps is absent or empty, so a refused entry must leave no partial download
            // behind.
            Assert.False(Directory.Exists(Path.Combine(site.Client, "maps"))
                && Directory.EnumerateFileSystemEntries(Path.Combine(site.Client, "maps")).Any());
        }
    }

    [Fact]
    public void ReadableSettingsAreKeptUnlessTheyMatchAReplacedVersion()
    {
        using (Site site = new Site())
        {
            string system = Path.Combine(site.Client, "system"), published = Path.Combine(site.Published, "system");
            // Three more published files make checked=6. restored=4 covers L2.exe, connect.ini,
            // giran.unr and l2.ini; settings=2 covers option.ini and user.ini, which are kept.
            foreach (string name in new[] { "option.ini", "user.ini", "l2.ini" })
                Launcher.Write(Path.Combine(published, name), "[Video]\nWidth=1920\n");
            Launcher.Write(Path.Combine(system, "option.ini"), "[Video]\nWidth=800\n");
            Launcher.Write(Path.Combine(system, "l2.ini"), "[Video]\nWidth=640\n");
            File.WriteAllBytes(Path.Combine(system, "user.ini"), LegacyUserIni());
            string replaced;
            // Same lowercase hex form as Portal's Hash, so ReplaceSha256 matches the client's
            // current l2.ini and that file gets replaced.
            using (SHA256 sha256 = SHA256.Create())
                replaced = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(Path.Combine(system, "l2.ini"))))
                    .Replace("-", "").ToLowerInvariant();
            Launcher.Write(site.Flags, ("{'system/option.ini':{'Preserve':true},'system/user.ini':{'Preserve':true},"
                + "'system/l2.ini':{'Preserve':true,'ReplaceSha256':'" + replaced + "'}}").Replace('\'', '"'));

            Assert.Equal("checked=6; restored=4; missing=0; settings=2", VerifyUpdate(site.Client, 0));
            Assert.Equal("[Video]\nWidth=800\n", File.ReadAllText(Path.Combine(system, "option.ini")));
            Assert.Equal(LegacyUserIni(), File.ReadAllBytes(Path.Combine(system, "user.ini")));
            Assert.Equal("[Video]\nWidth=1920\n", File.ReadAllText(Path.Combine(system, "l2.ini")));
        }
    }

    // A Lineage2Ver413 user.ini: header, 128-byte records, CRC-32 of all but the last 20 bytes at 8 from the end.
    static byte[] LegacyUserIni()
    {
        // 176 bytes: a 48-byte header and one 128-byte record, all zero except the UTF-16LE tag at
        // offset 0.
        byte[] bytes = new byte[48 + 128];
        System.Text.Encoding.Unicode.GetBytes("Lineage2Ver413").CopyTo(bytes, 0);
        uint crc = 0xFFFFFFFF;
        // A bitwise reflected CRC-32 over the first 156 bytes. The result is inverted and stored
        // at offset 168, inside the last 20 bytes, so the checksum does not cover itself.
        for (int i = 0; i < bytes.Length - 20; i++)
        {
            crc ^= bytes[i];
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0U : 0xEDB88320U);
        }
        // BitConverter uses the machine's byte order, which is little-endian on x86.
        BitConverter.GetBytes(~crc).CopyTo(bytes, bytes.Length - 8);
        return bytes;
    }

    [Fact]
    public void QuickCheckSkipsFilesNotUpdatedOnLaunchUnlessTheClientChanged()
    {
        using (Site site = new Site())
        {
            // A full check fills the client first; then giran.unr is removed and marked as not
            // updated on launch.
            Assert.Equal("checked=3; restored=3; missing=0; settings=0", VerifyUpdate(site.Client, 0));
            File.Delete(Path.Combine(site.Client, "maps", "giran.unr"));
            Launcher.Write(site.Flags, "{\"maps/giran.unr\":{\"UpdateOnLaunch\":false}}");

            // The quick check skips the marked file, so 0 are restored. Once L2.exe is changed,
            // the same quick check restores 2: L2.exe and the skipped giran.unr.
            Assert.Equal(0, Launcher.Get<int>(Update(site.Client, false), "Restored"));
            File.WriteAllText(Path.Combine(site.Client, "system", "L2.exe"), "old client");
            Assert.Equal(2, Launcher.Get<int>(Update(site.Client, false), "Restored"));
        }
    }
}
