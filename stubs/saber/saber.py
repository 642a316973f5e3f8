# Stand-in for the BRATETO saber sound board: serves the configurator's line protocol on a pseudo-terminal.
import argparse, os, pty, random, re, shutil, signal, sys, tty

COLOR_KEYS = {"color", "fcolor", "lcolor", "bcolor", "xcolor", "ecolor", "kcolor", "tcolor", "dcolor", "mcolor", "tridentm", "cname"}
REMOTE = {"poweron": ("power", "on"), "poweroff": ("power", "off"), "lockupon": ("lockup", "on"), "lockupoff": ("lockup", "off"),
          "dragon": ("drag", "on"), "dragoff": ("drag", "off"), "mute": ("mute", "on"), "unmute": ("mute", "off"),
          "usbstart": ("usb", "on"), "usbend": ("usb", "off")}
EFFECTS = {"clash", "stab", "swing", "spin", "slash", "blaster", "force", "forceclash"}
VOLUMES = {"vol": "main", "beep": "ui", "menuvol": "vocal"}


def read_flat(path):
    values = {}
    if os.path.exists(path):
        for line in open(path, encoding="utf-8"):
            if "=" in line and not line.lstrip().startswith((";", "#")):
                name, value = line.strip().split("=", 1)
                values[name.strip()] = value.strip()
    return values


def read_sections(path):
    sections, current = {}, None
    for line in open(path, encoding="utf-8"):
        line = line.strip()
        if line.startswith("[") and line.endswith("]"):
            current = sections.setdefault(int(line[1:-1]), {})
        elif "=" in line and current is not None and not line.startswith((";", "#")):
            name, value = line.split("=", 1)
            current[name.strip()] = value.strip()
    return sections


def write_flat(path, values):
    with open(path, "w", encoding="utf-8") as f:
        f.writelines(f"{k}={v}\n" for k, v in values.items())


def write_sections(path, sections):
    with open(path, "w", encoding="utf-8") as f:
        for number in sorted(sections):
            f.write(f"[{number}]\n" + "".join(f"{k}={v}\n" for k, v in sections[number].items()) + "\n")


def files_in(folder):
    return sorted(n for n in os.listdir(folder) if not n.startswith(".")) if os.path.isdir(folder) else []


class Saber:
    def __init__(self, card, version, battery):
        self.card, self.version, self.battery = card, version, battery
        self.bootloader = False
        self.state = {}
        self.track = None
        self.load()

    def load(self):
        """Reads the card's files, as the saber does when it gets its card back."""
        self.main = read_flat(self.path("config.ini"))
        self.blades = read_sections(self.path("blades.ini"))
        self.colors = read_sections(self.path("colors.ini"))
        folders = [n for n in os.listdir(self.card) if re.match(r"^\d+-.+", n) and os.path.isdir(self.path(n))]
        self.fonts = sorted(folders, key=lambda n: int(n.split("-", 1)[0]))
        self.font_ini = {n: read_flat(self.path(n, "font.ini")) for n in self.fonts}
        self.select_font(int(self.main.get("font", "0")))

    def path(self, *parts):
        return os.path.join(self.card, *parts)

    def select_font(self, index):
        self.font = self.fonts[index]
        self.main["font"] = str(index)
        ini = self.font_ini[self.font]
        self.blade = int(ini.get("bladeprofile", "1"))
        self.color = int(ini.get("colorprofile", "1"))
        return f"font {self.font} (blade {self.blade}, color {self.color})"

    def main_tracks(self):
        return [f"{n}/tracks/{t}" for n in self.fonts for t in files_in(self.path(n, "tracks"))]

    def play(self, kind, tracks, number):
        if not tracks:
            raise ValueError(f"no {kind}s")
        if number is None:
            shuffle = self.main.get("shuffle", "0") != "0"
            last = self.track[1] if self.track and self.track[0] == kind else 0
            number = last % len(tracks) + 1 if shuffle else random.randint(1, len(tracks))
        if not 1 <= number <= len(tracks):
            raise ValueError(f"no {kind} {number}")
        self.track = (kind, number)
        return f"playing {kind} {number} ({tracks[number - 1]})"

    def setting(self, name, value):
        if name in COLOR_KEYS:
            self.colors[self.color][name] = value
            return f"color profile {self.color} {name}={value}"
        if name in self.blades[self.blade]:
            self.blades[self.blade][name] = value
            return f"blade profile {self.blade} {name}={value}"
        if name in self.font_ini[self.font]:
            self.font_ini[self.font][name] = value
            return f"font {self.font} {name}={value}"
        if name in self.main:
            self.main[name] = value
            return f"volume {VOLUMES[name]}={value}" if name in VOLUMES else f"main {name}={value}"
        self.blades[self.blade][name] = value
        return f"blade profile {self.blade} {name}={value} (added)"

    def handle(self, line):
        """Returns (reply, state line or None)."""
        if self.bootloader:
            if line == "hello?":
                return "BRATETO bootloader", None
            if line != "GO":
                return "error bootloader", None
            fw = self.path("fw.dat")
            if not os.path.exists(fw):
                return "error no fw.dat", None
            with open(fw, encoding="utf-8") as f:
                self.version = f.readline().strip()
            os.remove(fw)
            self.bootloader = False
            return "ok GO", f"firmware now {self.version.split()[-1]}"
        name, _, value = line.partition("=")
        number = int(value) if value.isdigit() else None
        if line == "hello?":
            return "BRATETO saber", None
        if line == "battery?":
            return f"battery={self.battery:.2f}", None
        if line == "config?":
            m = self.main
            return f"config={self.version};vol={m.get('vol', '0')};beep={m.get('beep', '0')};menuvol={m.get('menuvol', '0')}", None
        if line == "massstorage":
            self.load()  # takes back what the computer changed on the card since the last time
            return "drive=" + os.path.abspath(self.card), "mass storage on"
        if line == "bootloader":
            self.bootloader = True
            return "ok bootloader", "bootloader mode"
        if line in REMOTE:
            key, on = REMOTE[line]
            change = self.state.get(key) != on
            self.state[key] = on
            return "ok " + line, f"{key} {on}" if change else None
        if line in EFFECTS:
            return "ok " + line, line + ("" if self.state.get("power") == "on" else " (blade off)")
        if line == "saveconfig":
            write_flat(self.path("config.ini"), self.main)
            write_sections(self.path("blades.ini"), self.blades)
            write_sections(self.path("colors.ini"), self.colors)
            return "ok " + line, "saved config.ini, blades.ini, colors.ini"
        if line == "savefontconfig":
            write_flat(self.path(self.font, "font.ini"), self.font_ini[self.font])
            return "ok " + line, f"saved {self.font}/font.ini"
        if line == "saveprefs":
            write_flat(self.path("config.ini"), self.main)
            return "ok " + line, "saved config.ini"
        if line == "w-stoptrack":
            self.track = None
            return "ok " + line, "track stopped"
        if line == "w-pausetrack":
            self.state["pause"] = "off" if self.state.get("pause") == "on" else "on"
            return "ok " + line, "pause " + self.state["pause"]
        if re.fullmatch(r"w-[li]?track(=\d+)?", line):
            try:
                if name == "w-track":
                    state = self.play("track", self.main_tracks(), number)
                elif name == "w-ltrack":
                    state = self.play("local track", files_in(self.path(self.font, "tracks")), number) + f" of {self.font}"
                else:
                    state = self.play("iSaber track", files_in(self.path("isaber")), number)
            except ValueError as e:
                return f"error {e}: {line}", None
            self.state["pause"] = "off"
            return "ok " + line, state
        if name == "selectfont" and number is not None and number < len(self.fonts):
            return "ok " + line, self.select_font(number)
        if name == "selectprofile" and number in self.blades:
            self.blade = number
            return "ok " + line, f"blade profile {number}"
        if name == "selectcolor" and number in self.colors:
            self.color = number
            return "ok " + line, f"color profile {number}"
        if "=" in line and re.fullmatch(r"[A-Za-z_]\w*", name) and not name.startswith("select"):
            return "ok " + line, self.setting(name, value)
        return "error unknown command: " + line, None


def main():
    parser = argparse.ArgumentParser(description="BRATETO saber stand-in on a pseudo-terminal")
    parser.add_argument("--link", required=True, help="symlink made to the port")
    parser.add_argument("--card", required=True, help="card folder, copied from the sample if missing")
    parser.add_argument("--version", default="3.0.5 31-01-2018 v1.9")
    parser.add_argument("--battery", type=float, default=3.87)
    args = parser.parse_args()

    if not os.path.exists(args.card):
        sample = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "card")
        shutil.copytree(sample, args.card)
    saber = Saber(args.card, args.version, args.battery)

    master, slave = pty.openpty()
    tty.setraw(slave)  # slave stays open, so a client closing the port does not hang up the master
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)

    def stop(signum, frame):
        if os.path.islink(args.link) and os.readlink(args.link) == os.ttyname(slave):
            os.remove(args.link)
        sys.exit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)

    print(f"saber ready on {args.link} (card {args.card})", flush=True)
    buffer = b""
    while True:
        buffer += os.read(master, 4096)
        while b"\n" in buffer:
            raw, buffer = buffer.split(b"\n", 1)
            line = raw.decode("utf-8", "replace").strip()
            if not line:
                continue
            try:
                reply, state = saber.handle(line)
            except Exception as e:  # a bad card entry must not stop the saber
                reply, state = f"error {e}: {line}", None
            os.write(master, (reply + "\n").encode("utf-8"))
            print(f"<- {line}\n-> {reply}", flush=True)
            if state:
                print("   " + state, flush=True)


if __name__ == "__main__":
    main()
