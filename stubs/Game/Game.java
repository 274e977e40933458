// Stand-in for the game (Java edition client). The launcher's real command line starts it as the main class the
// served version json names. It logs as the game would, writes <gameDir>/midnight/loaded.json once "loaded", stays
// up for -Dstandin.seconds (default 3) and exits 0; a crash.flag file in the game dir (or -Dstandin.crash /
// STANDIN_CRASH) makes it log the flag file's lines (the reason a real game would print), write a crash report
// where --crashReport says (dir/pattern, '*' = time) and fail. With --quickPlayMultiplayer host:port it logs the
// connection and joins that server (the server stand-in's join: a connection whose first line is the player's name),
// staying on it while it plays.
import java.io.*;
import java.net.*;
import java.nio.file.*;
import java.time.*;
import java.util.*;

public class Game {
    static void log(String thread, String text) {
        System.out.printf("[%tT] [%s/INFO]: %s%n", LocalTime.now(), thread, text);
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
