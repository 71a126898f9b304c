import { defineStore } from 'pinia';
import { login, me } from '../api';

export const useAuthStore = defineStore('auth', {
  state: () => ({ token: localStorage.getItem('token') ?? '', name: '' }),
  actions: {
    async signIn(email: string, password: string) {
      this.token = (await login(email, password)).token;
      localStorage.setItem('token', this.token);
      this.name = (await me()).name;
    },
    signOut() {
      this.token = '';
      localStorage.removeItem('token');
    },
  },
});
