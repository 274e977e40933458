// Stand-in for server software (Paper, Purpur, Fabric, Vanilla servers, and the Forge/NeoForge installer that
// "--installServer <folder>" runs). As a server it reads server.properties and eula.txt, listens on server-port,
// logs "<name> joined the game" for each connection (its first line is the name) and "left" when it closes,
// answers a server list ping with its motd and player count, takes console commands on stdin (list, stop) and stops on "stop".
import java.io.*;
import java.net.*;
import java.nio.file.*;
import java.time.*;
import java.util.*;

public class Server {
    static final Set<String> players = Collections.synchronizedSet(new TreeSet<>());

    static void log(String text) {
        System.out.printf("[%tT] [Server thread/INFO]: %s%n", LocalTime.now(), text);
    }

    public static void main(String[] args) throws Exception {
        long started = System.nanoTime();
        if (args.length == 2 && args[0].equals("--installServer")) {
            Path libraries = Paths.get(args[1], "libraries", "standin");
            Files.createDirectories(libraries);
            Files.copy(Paths.get(Server.class.getProtectionDomain().getCodeSource().getLocation().toURI()),
                libraries.resolve("server.jar"), StandardCopyOption.REPLACE_EXISTING);
            Files.writeString(libraries.resolve("unix_args.txt"), "-jar libraries/standin/server.jar\n");
            System.out.println("The server installed successfully");
            return;
        }
        Properties p = new Properties();
        if (Files.exists(Paths.get("server.properties"))) try (Reader r = Files.newBufferedReader(Paths.get("server.properties"))) { p.load(r); }
        Properties eula = new Properties();
        if (Files.exists(Paths.get("eula.txt"))) try (Reader r = Files.newBufferedReader(Paths.get("eula.txt"))) { eula.load(r); }
        if (!Boolean.parseBoolean(eula.getProperty("eula"))) {
            log("You need to agree to the EULA in order to run the server. Go to eula.txt for more info.");
            System.exit(1);
        }
        int port = Integer.parseInt(p.getProperty("server-port", "25565").trim());
        log("Starting minecraft server on *:" + port);
        ServerSocket socket;
        try { socket = new ServerSocket(port, 50, InetAddress.getLoopbackAddress()); }
        catch (IOException e) { log("**** FAILED TO BIND TO PORT!"); System.exit(1); return; }
        Path level = Paths.get(p.getProperty("level-name", "world"), "level.dat");
        Files.createDirectories(level.getParent());
        if (!Files.exists(level)) Files.write(level, new byte[] { 10, 0, 0, 0 });
        log(String.format("Done (%.3fs)! For help, type \"help\"", (System.nanoTime() - started) / 1e9));
        Thread accept = new Thread(() -> {
            while (true) try {
                Socket s = socket.accept();
                new Thread(() -> {
                    try (InputStream raw = new BufferedInputStream(s.getInputStream()); OutputStream out = s.getOutputStream()) {
                        // A name starts with a letter; a server list ping starts with a packet length.
                        raw.mark(1);
                        int first = raw.read();
                        raw.reset();
                        if (first >= 0 && first < 0x20) { status(raw, out, p); return; }
                        BufferedReader in = new BufferedReader(new InputStreamReader(raw));
                        String name = in.readLine();
                        if (name == null || !name.matches("\\w{1,16}")) return;
                        players.add(name);
                        log(name + " joined the game");
                        while (in.readLine() != null) { }
                        players.remove(name);
                        log(name + " left the game");
                    } catch (IOException e) { }
                }).start();
            } catch (IOException e) { return; }
        });
        accept.setDaemon(true);
        accept.start();
        BufferedReader console = new BufferedReader(new InputStreamReader(System.in));
        for (String line; (line = console.readLine()) != null; ) {
            line = line.trim();
            if (line.equals("stop")) {
                log("Stopping the server");
                log("Saving worlds");
                socket.close();
                System.exit(0);
            } else if (line.equals("list")) log("There are " + players.size() + " of a max of "
                + p.getProperty("max-players", "20") + " players online: " + String.join(", ", players));
            else if (!line.isEmpty()) log("Unknown or incomplete command, see below for error");
        }
        accept.join();
    }

    /** A server list ping: the handshake and status request get the status, the ping gets its own bytes back. */
    static void status(InputStream in, OutputStream out, Properties p) throws IOException {
        packet(in);
        packet(in);
        String json = "{\"version\":{\"name\":\"Stand-in\",\"protocol\":-1},\"players\":{\"max\":" + p.getProperty("max-players", "20").trim()
            + ",\"online\":" + players.size() + "},\"description\":{\"text\":\"" + p.getProperty("motd", "A Minecraft Server").replace("\"", "'") + "\"}}";
        byte[] text = json.getBytes("UTF-8");
        ByteArrayOutputStream body = new ByteArrayOutputStream();
        body.write(0);
        varInt(body, text.length);
        body.write(text);
        send(out, body.toByteArray());
        send(out, packet(in));
    }

    static byte[] packet(InputStream in) throws IOException {
        byte[] body = new byte[varInt(in)];
        new DataInputStream(in).readFully(body);
        return body;
    }

    static int varInt(InputStream in) throws IOException {
        int value = 0;
        for (int shift = 0; ; shift += 7) {
            int b = in.read();
            if (b < 0) throw new EOFException();
            value |= (b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
    }

    static void varInt(OutputStream out, int value) throws IOException {
        for (; (value & ~0x7F) != 0; value >>>= 7) out.write((value & 0x7F) | 0x80);
        out.write(value);
    }

    static void send(OutputStream out, byte[] body) throws IOException {
        ByteArrayOutputStream packet = new ByteArrayOutputStream();
        varInt(packet, body.length);
        packet.write(body);
        out.write(packet.toByteArray());
        out.flush();
    }
}
