# Starts the real MQTT broker for this machine: mosquitto on localhost:8883 with TLS 1.2 and
# anonymous clients, under a self-signed certificate for localhost. Source it
# (". stubs/broker.sh"): it exports SSL_CERT_FILE, a bundle of the system's certificates and this
# one, so .NET trusts the broker in the commands that follow. It can run twice without harm.
BROKER_DIR=/tmp/vms-broker
if [ ! -x /usr/sbin/mosquitto ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mosquitto openssl >/dev/null
fi
mkdir -p "$BROKER_DIR"
if [ ! -f "$BROKER_DIR/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost" \
        -keyout "$BROKER_DIR/key.pem" -out "$BROKER_DIR/cert.pem" 2>/dev/null
    # mosquitto started as root drops to its own user before it reads the key.
    chown mosquitto "$BROKER_DIR/key.pem" 2>/dev/null || chmod 644 "$BROKER_DIR/key.pem"
    cat /etc/ssl/certs/ca-certificates.crt "$BROKER_DIR/cert.pem" > "$BROKER_DIR/trusted.pem"
fi
cat > "$BROKER_DIR/mosquitto.conf" <<CONF
listener 8883 localhost
allow_anonymous true
certfile $BROKER_DIR/cert.pem
keyfile $BROKER_DIR/key.pem
tls_version tlsv1.2
CONF
if ! (exec 3<>/dev/tcp/127.0.0.1/8883) 2>/dev/null; then
    /usr/sbin/mosquitto -d -c "$BROKER_DIR/mosquitto.conf"
    for i in $(seq 50); do
        (exec 3<>/dev/tcp/127.0.0.1/8883) 2>/dev/null && break
        sleep 0.2
    done
fi
export SSL_CERT_FILE="$BROKER_DIR/trusted.pem"
