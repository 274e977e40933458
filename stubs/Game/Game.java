// Stand-in for the game (Java edition client). The launcher's real command line starts it as the main class the
// served version json names. It logs as the game would, writes <gameDir>/midnight/loaded.json once "loaded", stays
// up for -Dstandin.seconds (default 3) and exits 0; a crash.flag file in the game dir (or -Dstandin.crash /
// STANDIN_CRASH) makes it log the flag file's lines (the reason a real game would print), write a crash report
// where --crashReport says (dir/pattern, '*' = time) and fail. With the Fabric loader on its class path it checks each
// mod's fabric.mod.json "depends" as the loader does, and stops with the loader's lines when one is missing or the
// loader is too old. With --quickPlayMultiplayer host:port it logs the connection and joins that server (the server
// stand-in's join: a connection whose first line is the player's name), staying on it while it plays.
import java.io.*;
import java.net.*;
import java.nio.file.*;
import java.time.*;
import java.util.*;
import java.util.regex.*;
import java.util.zip.*;

public class Game {
    static void log(String thread, String text) {
        System.out.printf("[%tT] [%s/INFO]: %s%n", LocalTime.now(), thread, text);
    }

    static String field(String json, String key) {
        Matcher m = Pattern.compile("\"" + key + "\"\\s*:\\s*\"([^\"]*)\"").matcher(json);
        return m.find() ? m.group(1) : "?";
    }

    /** Fabric's version order: dotted numbers, then a pre-release below its release. */
    static int compare(String a, String b) {
        String[] x = a.split("[-+]")[0].split("\\."), y = b.split("[-+]")[0].split("\\.");
        for (int i = 0; i < Math.max(x.length, y.length); i++) {
            int c = Integer.compare(i < x.length ? Integer.parseInt(x[i]) : 0, i < y.length ? Integer.parseInt(y[i]) : 0);
            if (c != 0) return c;
        }
        return Boolean.compare(!a.split("\\+")[0].contains("-"), !b.split("\\+")[0].contains("-"));
    }

    /** A jar's fabric.mod.json, or null. */
    static String modJson(File jar) {
        try (ZipFile zip = new ZipFile(jar)) {
            ZipEntry entry = zip.getEntry("fabric.mod.json");
            return entry == null ? null : new String(zip.getInputStream(entry).readAllBytes());
        } catch (IOException e) { return null; }
    }

    /** Whether every mod's needs are met, printing the loader's line for each that is not. */
    static boolean fabricDepends(File[] jars, String loader) {
        Map<String, String> present = new HashMap<>(Map.of("fabricloader", loader, "minecraft", "*", "java", "*"));
        List<String[]> mods = new ArrayList<>();
        for (File jar : jars) {
            String json = modJson(jar);
            if (json == null) continue;
            Matcher depends = Pattern.compile("\"depends\"\\s*:\\s*\\{([^}]*)\\}").matcher(json);
            mods.add(new String[] { field(json, "id"), field(json, "name"), field(json, "version"), depends.find() ? depends.group(1) : "" });
            present.put(field(json, "id"), field(json, "version"));
        }
        boolean ok = true;
        for (String[] mod : mods) {
            Matcher need = Pattern.compile("\"([^\"]+)\"\\s*:\\s*\"([^\"]*)\"").matcher(mod[3]);
            while (need.find()) {
                String id = need.group(1), range = need.group(2), have = present.get(id);
                boolean fits = have != null && (range.equals("*") || have.equals("*") || (range.startsWith(">=") ? compare(have, range.substring(2)) >= 0 : compare(have, range) == 0));
                if (fits) continue;
                ok = false;
                String wants = "Mod '" + mod[1] + "' (" + mod[0] + ") " + mod[2] + " requires " + (range.equals("*") ? "any version" : "version " + range) + " of " + id;
                log("main", have == null ? wants + ", which is missing!" : wants + ", but only the wrong version is present: " + have + "!");
            }
        }
        if (!ok) log("main", "Incompatible mods found!");
        return ok;
    }

    public static void main(String[] args) throws Exception {
        Map<String, String> a = new HashMap<>();
        for (int i = 0; i + 1 < args.length; i++) if (args[i].startsWith("--")) a.put(args[i].substring(2), args[i + 1]);
        Path dir = Paths.get(a.getOrDefault("gameDir", "."));
        String version = a.getOrDefault("version", "?");
        log("main", "Setting user: " + a.getOrDefault("username", "Player"));
        log("main", "Loading Minecraft " + version + " (assets " + a.get("assetIndex") + ")");
        File[] mods = dir.resolve("mods").toFile().listFiles((d, n) -> n.endsWith(".jar"));
        log("main", "Loading " + (mods == null ? 0 : mods.length) + " mods");
        String loader = null;
        for (String entry : System.getProperty("java.class.path").split(File.pathSeparator)) {
            String json = modJson(new File(entry));
            if (json != null && field(json, "id").equals("fabricloader")) loader = field(json, "version");
        }
        if (loader != null && mods != null && !fabricDepends(mods, loader)) System.exit(1);
        if (Files.exists(dir.resolve("crash.flag")) || Boolean.getBoolean("standin.crash") || System.getenv("STANDIN_CRASH") != null) {
            if (Files.exists(dir.resolve("crash.flag"))) for (String line : Files.readAllLines(dir.resolve("crash.flag"))) log("main", line);
            RuntimeException e = new IllegalStateException("Stand-in crash asked for by crash.flag");
            String[] report = a.getOrDefault("crashReport", "crash-reports/crash-*.txt").split("/", 2);
            Path file = dir.resolve(report[0]).resolve(report[1].replace("*", LocalDateTime.now().toString().replace(':', '.')));
            Files.createDirectories(file.getParent());
            StringWriter trace = new StringWriter();
            e.printStackTrace(new PrintWriter(trace));
            Files.writeString(file, "---- Minecraft Crash Report ----\nTime: " + LocalDateTime.now()
                + "\nDescription: Initializing game\n\n" + trace + "\n-- System Details --\nMinecraft Version: " + version + "\n");
            log("Render thread", "#@!@# Game crashed! Crash report saved to: #@!@# " + file);
            throw e;
        }
        if (a.containsKey("quickPlayMultiplayer")) log("Render thread", "Connecting to " + a.get("quickPlayMultiplayer"));
        Path midnight = dir.resolve("midnight");
        Files.createDirectories(midnight);
        Files.writeString(midnight.resolve("loaded.json"), "{\"version\":\"" + version + "\"}");
        String join = a.get("quickPlayMultiplayer");
        Socket server = null;
        if (join != null) try {
            server = new Socket(join.substring(0, join.lastIndexOf(':')), Integer.parseInt(join.substring(join.lastIndexOf(':') + 1)));
            server.getOutputStream().write((a.getOrDefault("username", "Player") + "\n").getBytes());
        } catch (IOException e) { log("Render thread", "Couldn't connect to server: " + e); }
        log("Render thread", "Loaded, playing for " + Integer.getInteger("standin.seconds", 3) + " s");
        Thread.sleep(Integer.getInteger("standin.seconds", 3) * 1000L);
        if (server != null) server.close();
        log("Render thread", "Stopping!");
    }
}
