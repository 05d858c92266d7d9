// Stand-in for Minecraft's client (net.minecraft.client.main.Main): prints what it was launched with, then quits.
package net.minecraft.client.main;

import java.io.File;
import java.io.InputStream;
import java.io.PrintWriter;
import java.text.SimpleDateFormat;
import java.util.Date;
import java.util.HashMap;
import java.util.Map;
import java.util.Scanner;

public class Main {
    static void log(String level, String msg) {
        System.out.println("[" + new SimpleDateFormat("HH:mm:ss").format(new Date()) + "] [main/" + level + "]: " + msg);
    }

    public static void main(String[] args) throws Exception {
        Map<String, String> a = new HashMap<String, String>();
        for (int i = 0; i < args.length; i++)
            if (args[i].startsWith("--"))
                a.put(args[i].substring(2), i + 1 < args.length && !args[i + 1].startsWith("--") ? args[++i] : "");
        String gameDir = a.containsKey("gameDir") ? a.get("gameDir") : ".";
        log("INFO", "Setting user: " + a.get("username"));
        log("INFO", "UUID: " + a.get("uuid"));
        log("INFO", "Version: " + a.get("version"));
        log("INFO", "Game directory: " + gameDir);
        log("INFO", "Assets: " + a.get("assetsDir"));
        String server = a.get("quickPlayMultiplayer");
        if ((server == null || server.isEmpty()) && a.containsKey("server"))
            server = a.get("server") + ":" + (a.containsKey("port") ? a.get("port") : "25565");
        log("INFO", server == null || server.isEmpty() ? "No server to join" : "Joining server: " + server);
        log("INFO", "Window size: " + (a.containsKey("width") && a.containsKey("height") ? a.get("width") + "x" + a.get("height") : "default"));
        InputStream in = Main.class.getResourceAsStream("/standin/edition.txt");
        log("INFO", "Edition: " + (in == null ? "unknown" : new Scanner(in, "UTF-8").useDelimiter("\\A").next().trim()));

        if (Boolean.getBoolean("standin.crash")) {
            File dir = new File(gameDir, "crash-reports");
            dir.mkdirs();
            File f = new File(dir, "crash-" + new SimpleDateFormat("yyyy-MM-dd_HH.mm.ss").format(new Date()) + "-client.txt");
            PrintWriter w = new PrintWriter(f, "UTF-8");
            w.println("---- Minecraft Crash Report ----");
            w.println("// Stand-in crash, as asked.");
            w.println();
            w.println("Time: " + new Date());
            w.println("Description: Stand-in crash requested with -Dstandin.crash=true");
            w.close();
            log("ERROR", "Game crashed! Crash report saved to: " + f.getAbsolutePath());
            System.exit(-1);
        }
        Thread.sleep(Integer.getInteger("standin.seconds", 3) * 1000L);
        log("INFO", "Stopping!");
        System.exit(0);
    }
}
