#!/bin/bash
# Starts, on 127.0.0.1, the servers that 005 delivers to: vsftpd (FTP, port $FTP_PORT) and
# openssh-server's sshd (SFTP, port $SSH_PORT), for the local user $FTP_USER (password the same),
# whose delivery folder is /home/$FTP_USER/out. It writes its configs, host key, pid file and the
# user's key pair ($DIR/id_rsa, for SFTPIdentityFile) to $DIR. Needs root and the Debian packages
# vsftpd and openssh-server. Running it again starts only what is not listening yet.
set -e
FTP_USER=${FTP_USER:-jalvoroftp}
FTP_PORT=${FTP_PORT:-2121}
SSH_PORT=${SSH_PORT:-2222}
DIR=${DIR:-${TMPDIR:-/tmp}/jalvoro-servers}
HOME_DIR=/home/$FTP_USER
mkdir -p "$DIR" /var/run/vsftpd/empty /run/sshd

if ! id "$FTP_USER" >/dev/null 2>&1; then
  useradd -m -d "$HOME_DIR" -s /bin/bash "$FTP_USER"
  echo "$FTP_USER:$FTP_USER" | chpasswd
fi
[ -f "$DIR/id_rsa" ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$DIR/id_rsa"
mkdir -p "$HOME_DIR/.ssh" "$HOME_DIR/out"
cp "$DIR/id_rsa.pub" "$HOME_DIR/.ssh/authorized_keys"
chmod 700 "$HOME_DIR/.ssh"; chmod 600 "$HOME_DIR/.ssh/authorized_keys"
chown -R "$FTP_USER:" "$HOME_DIR"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! listening "$FTP_PORT"; then
  cat > "$DIR/vsftpd.conf" <<CONF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$FTP_PORT
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=40100
pasv_max_port=40199
pam_service_name=vsftpd
secure_chroot_dir=/var/run/vsftpd/empty
seccomp_sandbox=NO
isolate_network=NO
CONF
  vsftpd "$DIR/vsftpd.conf"
fi

if ! listening "$SSH_PORT"; then
  [ -f "$DIR/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/ssh_host_ed25519_key"
  cat > "$DIR/sshd_config" <<CONF
Port $SSH_PORT
ListenAddress 127.0.0.1
HostKey $DIR/ssh_host_ed25519_key
PidFile $DIR/sshd.pid
PasswordAuthentication yes
PubkeyAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
Subsystem sftp internal-sftp
CONF
  /usr/sbin/sshd -f "$DIR/sshd_config"
fi

for p in "$FTP_PORT" "$SSH_PORT"; do
  i=0; until listening "$p"; do i=$((i+1)); [ $i -lt 50 ] || { echo "nothing listens on 127.0.0.1:$p" >&2; exit 1; }; sleep 0.1; done
done
echo "FTP 127.0.0.1:$FTP_PORT, SFTP 127.0.0.1:$SSH_PORT, user $FTP_USER, folder $HOME_DIR/out, key $DIR/id_rsa"
