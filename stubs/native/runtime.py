#!/usr/bin/env python3
"""Stand-in for native/runtime.py, the product's Python runtime, which is not in this repository.

python runtime.py configure|network|backup --data <instance folder>
- configure: reads the wizard's values as JSON on stdin and writes <data>/native.json with the
  instance's settings and the administrator account (a salted hash of the password, never the password).
- network: reads {"enabled": bool} on stdin and sets "network_enabled" in native.json.
- backup: writes a zip archive of the instance's data to stdout.
A failure prints its message on stderr, which the wizard shows, and exits 1.
"""
import argparse
import hashlib
import io
import json
import os
import secrets
import sys
import zipfile

FIELDS = ("company", "email", "username", "password", "country", "port", "network_enabled")
# Written by the native host as it runs; not part of the instance's data.
RUNTIME_FILES = ("service-status.json", "stop.request")


def fail(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def read_input():
    try:
        value = json.loads(sys.stdin.read())
    except ValueError:
        fail("Les données reçues ne sont pas du JSON valide.")
    if not isinstance(value, dict):
        fail("Les données reçues doivent être un objet JSON.")
    return value


def settings_path(data):
    return os.path.join(data, "native.json")


def load(data):
    try:
        with open(settings_path(data), encoding="utf-8") as file:
            return json.load(file)
    except FileNotFoundError:
        fail("RenraRex n’est pas encore configuré sur ce PC.")


def save(data, settings):
    os.makedirs(data, exist_ok=True)
    temporary = settings_path(data) + ".tmp"
    with open(temporary, "w", encoding="utf-8") as file:
        json.dump(settings, file, ensure_ascii=False, indent=2)
    os.replace(temporary, settings_path(data))


def password_hash(password):
    salt = secrets.token_bytes(16)
    digest = hashlib.pbkdf2_hmac("sha256", password.encode("utf-8"), salt, 260000)
    return "pbkdf2_sha256$260000$%s$%s" % (salt.hex(), digest.hex())


def configure(data):
    values = read_input()
    missing = [field for field in FIELDS if field not in values]
    if missing:
        fail("Champs manquants : " + ", ".join(missing))
    if not isinstance(values["port"], int) or not 1024 <= values["port"] <= 65535:
        fail("Le port doit être un nombre entre 1024 et 65535.")
    save(data, {
        "company": values["company"],
        "country": values["country"],
        "port": values["port"],
        "network_enabled": bool(values["network_enabled"]),
        "administrator": {
            "username": values["username"],
            "email": values["email"],
            "password_hash": password_hash(values["password"]),
        },
    })


def network(data):
    values = read_input()
    settings = load(data)
    settings["network_enabled"] = bool(values.get("enabled"))
    save(data, settings)


def backup(data):
    load(data)
    archive = io.BytesIO()
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as target:
        for folder, _, names in os.walk(data):
            for name in names:
                path = os.path.join(folder, name)
                if name not in RUNTIME_FILES and not name.endswith(".tmp"):
                    target.write(path, os.path.relpath(path, data))
    sys.stdout.buffer.write(archive.getvalue())


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("command", choices=("configure", "network", "backup"))
    parser.add_argument("--data", required=True)
    arguments = parser.parse_args()
    {"configure": configure, "network": network, "backup": backup}[arguments.command](arguments.data)


if __name__ == "__main__":
    main()
