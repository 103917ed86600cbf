#!/bin/bash
# Builds the updater and the releases API stand-in in stubs/, then runs the updater against the stand-in as a user does.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src" -nologo -v q >/dev/null && dotnet build "$root/stubs/ReleaseServer" -nologo -v q >/dev/null || { echo "build failed"; exit 1; }

scratch=$(mktemp -d)
port=$((20000 + RANDOM % 20000))
mkdir "$scratch/releases"
dotnet "$root/stubs/ReleaseServer/bin/Debug/net10.0/ReleaseServer.dll" "$scratch/releases" "http://127.0.0.1:$port/" >/dev/null &
server=$!
trap 'kill $server; rm -rf "$scratch"' EXIT
for _ in $(seq 50); do curl -s "http://127.0.0.1:$port/" >/dev/null && break; sleep 0.2; done

passed=0 failed=0
check() { # check DESCRIPTION COMMAND...: counts the command's outcome
    local name=$1; shift
    if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi
}
release() { # release TAG [FILE...]: a new latest release holding copies of the files
    mkdir "$scratch/releases/$1" && cp "${@:2}" "$scratch/releases/$1/"
}
update() { # update GAME_FOLDER: runs the updater there and prints what it printed
    mkdir -p "$scratch/$1" && (cd "$scratch/$1" && GITHUB_API_URL="http://127.0.0.1:$port" dotnet "$root/src/bin/Debug/net10.0/Program.dll" 2>&1)
}

cd "$scratch"
echo 1.2.0 > version.txt && echo docs > readme.txt && zip -q game.zip version.txt readme.txt && rm version.txt readme.txt
release v1.2.0 game.zip
out=$(update newer)
check "newer release is downloaded" grep -qF "Update available! Local: 0.0.0, Remote: 1.2.0" <<< "$out"
check "progress line shows a percentage" grep -qF "Progress: 100.0%" <<< "$out"
check "zip is unpacked and deleted" test "$(ls newer)" = "$(printf 'readme.txt\nversion.txt')"
out=$(update newer)
check "same version is not downloaded again" grep -qF "No update required. (1.2.0)." <<< "$out"
check "nothing is downloaded for the same version" test "$(ls newer)" = "$(printf 'readme.txt\nversion.txt')"

mkdir releases/v2.0.0
check "release without assets is an error" grep -qF "ERROR: Release has no assets." <<< "$(update empty)"

echo notes > notes.txt && release nightly.build notes.txt
out=$(update nightly)
check "tag that is no version is downloaded" grep -qF "Version format unknown" <<< "$out"
check "file that is no zip is kept as it is" cmp -s notes.txt nightly/notes.txt

release v4 notes.txt && mkdir short && : > short/version.txt
check "empty version file and one-number tag are no version" grep -qF "Version format unknown! Local: , Remote: 4" <<< "$(update short)"

echo "not a zip" > broken.zip && release v3.0.0 broken.zip
check "broken zip is an unpacking error" grep -qF "Unpacking error:" <<< "$(update broken)"

echo "$passed passed, $failed failed"
((failed == 0))
