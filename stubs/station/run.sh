#!/bin/bash
# Stand-in radio station: Debian's icecast2 fed by ezstream on 127.0.0.1:8000. The mount
# /radio.mp3 loops two short tagged songs; the webroot serves radio.pls and the song files.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dir=/tmp/sharpradio-station
pkill -x ezstream || true
pkill -x icecast2 || true
rm -rf $dir && mkdir -p $dir/web
for n in 1 2; do
  head -c $((44100 * 4 * 5)) /dev/zero |
    lame --quiet -r -s 44.1 --bitwidth 16 -b 128 --ta "Artist $n" --tt "Song $n" - $dir/web/song$n.mp3 2> /dev/null
  echo $dir/web/song$n.mp3 >> $dir/playlist
done
printf '[playlist]\nNumberOfEntries=1\nFile1=http://127.0.0.1:8000/radio.mp3\n' > $dir/web/radio.pls
for f in icecast ezstream; do sed "s|DIR|$dir|g" $here/$f.xml > $dir/$f.xml; done
chmod 777 $dir && chmod 600 $dir/ezstream.xml
icecast2 -b -c $dir/icecast.xml > /dev/null 2>&1
setsid ezstream -c $dir/ezstream.xml > $dir/ezstream.log 2>&1 < /dev/null &
for i in $(seq 50); do
  curl -s -m 1 -D - -o /dev/null http://127.0.0.1:8000/radio.mp3 | grep -q ' 200 ' && exit 0
  sleep 0.2
done
echo "The station did not start: see $dir" >&2
exit 1
