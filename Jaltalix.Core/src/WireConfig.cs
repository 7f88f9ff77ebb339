/*
 * Validates a WireGuard-style tunnel config and renders it back as text. Parse accepts exactly one
 * [Interface] and one [Peer] section with a fixed key set, then checks keys, address, DNS,
 * endpoint and MTU. ForDesktop swaps the MTU, and Build writes config text for the "vpn" or
 * "games" routing mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace Jaltalix.Core;

public sealed record WireConfig(string PrivateKey,string PublicKey,string Address,string Dns,string Endpoint,int Mtu,int Keepalive)
{
 /// <summary>
 /// Replaces whatever MTU was parsed: 1280 when smallPackets is true, otherwise 1340.
 /// </summary>
 public WireConfig ForDesktop(bool smallPackets)=>this with{Mtu=smallPackets?1280:1340};
 public static WireConfig Parse(string raw)
 {
  if(raw.Length>16000)throw new FormatException("Конфигурация слишком большая.");
  var fields=new Dictionary<string,string>(StringComparer.Ordinal);
  string? section=null;int peerSections=0,interfaceSections=0;
  foreach(var rawLine in raw.Split('\n')){
   var line=rawLine.Trim();
   if(line.Length==0 || line.StartsWith('#')) continue;
   if(line=="[Interface]"){ section="Interface"; interfaceSections++; continue; }
   if(line=="[Peer]"){ section="Peer"; peerSections++; continue; }
   var cut=line.IndexOf('=');
   // Lines lacking '=', starting with it, or coming before any section header are rejected.
   if(cut<=0 || section is null)throw new FormatException("Неверная конфигурация.");
   var key=line[..cut].Trim(); var value=line[(cut+1)..].Trim();
   var supported=section=="Interface"?new[]{"PrivateKey","Address","DNS","MTU"}:new[]{"PublicKey","AllowedIPs","Endpoint","PersistentKeepalive"};
   // Both sections share one dictionary, so any repeated key fails TryAdd.
   if(!supported.Contains(key)||!fields.TryAdd(key,value)||value.Any(char.IsControl))throw new FormatException("Недопустимое поле конфигурации.");
  }
  if(peerSections!=1 || interfaceSections!=1)throw new FormatException("Нужен один туннель ТИХО.");
  string Read(string k)=>fields.TryGetValue(k,out var v)?v:throw new FormatException("Конфигурация неполная.");
  foreach(var name in new[]{"PrivateKey","PublicKey"}){
   // A 32-byte key encodes to 44 Base64 characters; invalid Base64 makes FromBase64String throw
   // FormatException.
   var sample=Read(name);if(sample.Length!=44 || Convert.FromBase64String(sample).Length!=32)throw new FormatException("Неверный ключ WireGuard.");
  }
  var addressText=Read("Address");var cidr=Cidr.Parse(addressText.Split(',')[0]);var app=Cidr.Parse("10.10.8.0/21");
  if(cidr.Prefix!=32 || !app.Contains(cidr))throw new FormatException("Адрес не принадлежит ТИХО.");
  var dns=Read("DNS");if(dns!="10.10.8.1")throw new FormatException("Неизвестный DNS ТИХО.");
  // The port is split at the last colon, so "host:51820" gives host "host" and port 51820.
  var endpoint=Read("Endpoint");var colon=endpoint.LastIndexOf(':');if(colon<1 || endpoint.Contains('/') || !int.TryParse(endpoint[(colon+1)..],out var port)||port is <1 or >65535)throw new FormatException("Неверный сервер.");
  var host=endpoint[..colon];
  if(!System.Net.IPAddress.TryParse(host,out var address))Validation.Domain(host);
  else if(!Validation.IsPublicV4(address))throw new FormatException("Неверный сервер.");
  var mtu=int.Parse(Read("MTU"));if(mtu is <1280 or >1420)throw new FormatException("Неверный MTU.");
  return new WireConfig(Read("PrivateKey"),Read("PublicKey"),cidr.ToString(),dns,endpoint,mtu,25);
 }
 public string Build(string mode,IEnumerable<Cidr> destinations,IEnumerable<Cidr> exclusions)
 {
  if(mode is not("vpn" or "games"))throw new FormatException("Неверный режим.");
  var checkedExclusions=exclusions.ToArray();
  // Copied once since it is enumerated twice; exclusions covering the DNS or own address, or a /0,
  // are refused.
  if(checkedExclusions.Any(x=>x.Contains(Cidr.Parse(Dns))||x.Contains(Cidr.Parse(Address))||x.Prefix==0))throw new FormatException("Нельзя исключить служебные адреса.");
  // vpn routes all IPv4 minus the exclusions, plus ::/0, with a DNS line; games routes only the
  // destinations and the DNS address.
  IReadOnlyList<Cidr> allowed=mode=="vpn"?Cidr.Except(new[]{Cidr.Parse("0.0.0.0/0")},checkedExclusions):destinations.Append(Cidr.Parse(Dns)).Distinct().ToArray();
  var ipv6=mode=="vpn"?", ::/0":"";
  return $"[Interface]\nPrivateKey = {PrivateKey}\nAddress = {Address}\n{(mode=="vpn"?"DNS = "+Dns+"\n":"")}MTU = {Mtu}\n\n[Peer]\nPublicKey = {PublicKey}\nEndpoint = {Endpoint}\nAllowedIPs = {string.Join(", ",allowed)}{ipv6}\nPersistentKeepalive = {Keepalive}\n";
 }
}
